using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoulstoneAP
{
    // This seed's location checks, read from slot_data, with progress
    // summaries and a text rendering for the badge's list.
    internal static class LocationBook
    {
        // Every check this seed declared, in declaring order.
        private static readonly List<CheckInfo> All = new List<CheckInfo>();

        /// Number of checks this seed knows about.
        public static int Count => All.Count;

        /// Name behind a location id, or null when this seed does not know it.
        public static string NameForId(int id)
        {
            // Linear scan over every check on each call; if an id appears twice, the first one
            // declared wins.
            foreach (CheckInfo info in All)
                if (info.Id == id)
                    return info.Name;
            return null;
        }

        public static void Clear() => All.Clear();

        /// Reads slot_data's location_info table:
        /// keys are location ids (JSON object keys, so strings), and each value
        /// is { name, map, character, needs=[...] }. Anything malformed is
        /// skipped rather than failing the whole book: it is a UI nicety.
        public static void Load(Dictionary<string, object> slotData)
        {
            // Clearing first means a missing or unreadable table leaves the book empty instead of
            // still holding the previous seed's checks.
            Clear();
            if (!slotData.TryGetValue("location_info", out object raw))
            {
                Plugin.Logger?.LogWarning("AP: this seed has no location_info; badges open an empty list, "
                    + "regenerate with the current apworld");
                return;
            }
            Dictionary<string, object> table = JsonParser.AsObject(raw);
            if (table == null)
            {
                string kind = raw == null ? "null" : raw.GetType().Name;
                Plugin.Logger?.LogWarning("AP: location_info could not be read (" + kind + ")");
                return;
            }

            foreach (KeyValuePair<string, object> pair in table)
            {
                // Keys that are not whole numbers are skipped, since a location id must be an int.
                if (!int.TryParse(pair.Key, out int id))
                    continue;
                Dictionary<string, object> entry = JsonParser.AsObject(pair.Value);
                if (entry == null)
                    continue;

                var info = new CheckInfo
                {
                    Id = id,
                    Name = ApRuntime.Spaced(JsonParser.GetString(entry, "name", "")),
                    Map = JsonParser.GetString(entry, "map", ""),
                    Character = JsonParser.GetString(entry, "character", ""),
                };
                // A missing or non-array "needs" leaves the check with no needs, so it shows as
                // doable until it is checked.
                if (entry.TryGetValue("needs", out object rawNeeds)
                    && JsonParser.AsArray(rawNeeds) is List<object> needs)
                {
                    foreach (object need in needs)
                    {
                        string text = JsonParser.AsString(need);
                        // Empty need strings are dropped here. NeedMet also treats an empty need
                        // as met, so one can never block a check.
                        if (!string.IsNullOrEmpty(text))
                            info.Needs.Add(text);
                    }
                }
                All.Add(info);
            }
            Plugin.Logger?.LogInfo($"AP: location book loaded ({All.Count} checks)");
        }

        // ---- rendering ------------------------------------------------------------

        /// "done / total" over the checks matching the given map, character or
        /// global filter; empty when no check matches.
        public static string SummaryFor(string map, string character, bool global = false)
        {
            ApRuntime runtime = ApRuntime.Instance;
            int done = 0;
            int total = 0;
            foreach (CheckInfo info in All)
            {
                if (!Matches(info, map, character, global))
                    continue;
                total++;
                // With no runtime nothing counts as done, so this reads "0/total".
                if (IsDone(runtime, info))
                    done++;
            }
            return total == 0 ? "" : $"{done}/{total}";
        }

        /// global = true matches only checks tied to neither a map nor a character;
        /// otherwise a non-empty map or character must equal the check's own.
        private static bool Matches(CheckInfo info, string map, string character, bool global)
        {
            if (global)
                return string.IsNullOrEmpty(info.Map) && string.IsNullOrEmpty(info.Character);
            // An empty map or character filter matches everything. When both are given, a check
            // must match both.
            if (!string.IsNullOrEmpty(map) && !string.Equals(info.Map, map, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(character)
                && !string.Equals(info.Character, character, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// The book as one text block: for the badge's scroll panel. Checks group
        /// under the given character, or otherwise under their map; with global = true
        /// they go in one "Global" list. Each group lists what is doable now, what is
        /// blocked, and what is already done, in that order. Detail lines carry a
        /// size and colour tag the badge's label renders.
        public static string Render(string map = null, string character = null, bool global = false)
        {
            ApRuntime runtime = ApRuntime.Instance;
            if (All.Count == 0)
                return "no location data from this seed";

            // Group labels in declaring order.
            var groupOrder = new List<string>();
            var groups = new Dictionary<string, List<CheckInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (CheckInfo info in All)
            {
                if (!Matches(info, map, character, global))
                    continue;
                // A character filter puts every match under one label spelled as the filter was
                // passed. Otherwise the label is the check's map, or "Other" when it has none.
                string label = global ? "Global"
                    : string.IsNullOrEmpty(character) ? (string.IsNullOrEmpty(info.Map) ? "Other" : ApRuntime.Spaced(info.Map))
                    : "Character: " + character;
                // The dictionary ignores case, so map labels differing only in case merge under
                // the first spelling seen.
                if (!groups.TryGetValue(label, out List<CheckInfo> infos))
                {
                    infos = new List<CheckInfo>();
                    groups[label] = infos;
                    groupOrder.Add(label);
                }
                infos.Add(info);
            }

            var text = new StringBuilder();
            // Checked only after filtering, so a non-empty book can still report that nothing
            // matches.
            if (groupOrder.Count == 0)
                return "no checks match this filter";
            foreach (string label in groupOrder)
            {
                List<CheckInfo> infos = groups[label];
                int groupDone = 0;
                foreach (CheckInfo info in infos)
                    if (IsDone(runtime, info))
                        groupDone++;
                // The header counts done checks over the whole group, not just one section.
                text.Append(label).Append("  ").Append(groupDone).Append('/').Append(infos.Count).Append('\n');
                Append(text, runtime, infos, DoableGroup, "doable now");
                Append(text, runtime, infos, BlockedGroup, "blocked");
                Append(text, runtime, infos, DoneGroup, "completed");
                text.Append('\n');
            }
            return text.ToString().TrimEnd('\n');
        }

        // "Rune: c.2-14" reads as "Rune c.2-14"; "Achievement: A Heart of Gold" as
        // "A Heart of Gold". The stored name keeps the separator.
        private static string DisplayName(CheckInfo info)
        {
            string name = info.Name ?? "";
            if (name.StartsWith("Rune: ", StringComparison.Ordinal))
            {
                // Cut after "Rune: " (6 chars), then drop a leading "Rune" so it is not repeated.
                // For example, both "Rune: c.2-14" and "Rune: Rune c.2-14" become "Rune c.2-14".
                string camp = name.Substring(6);
                if (camp.StartsWith("Rune ", StringComparison.Ordinal))
                    camp = camp.Substring(5);
                else if (camp.StartsWith("Rune", StringComparison.Ordinal))
                    camp = camp.Substring(4);
                return "Rune " + camp;
            }
            if (name.StartsWith("Achievement: ", StringComparison.Ordinal))
                return name.Substring("Achievement: ".Length);
            return name;
        }

        /// What would let this check happen: the character to play and, for
        /// blocked checks, the needs still missing.
        private static string Details(ApRuntime runtime, CheckInfo info, int kind)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(info.Character))
                parts.Add(info.Character);
            // Missing needs are listed only for blocked checks. The character is shown in every
            // section.
            if (kind == BlockedGroup)
            {
                var missing = new List<string>();
                foreach (string need in info.Needs)
                    if (!NeedMet(runtime, need))
                        missing.Add(need);
                if (missing.Count > 0)
                    parts.Add("needs " + string.Join(", ", missing));
            }
            return string.Join("  ", parts);
        }

        private const int DoableGroup = 0;
        private const int BlockedGroup = 1;
        private const int DoneGroup = 2;

        /// <summary>
        /// Done takes precedence, so a checked location never shows as blocked even if its needs
        /// have since lapsed. A single unmet need is enough to block.
        /// </summary>
        private static int GroupOf(ApRuntime runtime, CheckInfo info)
        {
            if (IsDone(runtime, info))
                return DoneGroup;
            foreach (string need in info.Needs)
                if (!NeedMet(runtime, need))
                    return BlockedGroup;
            return DoableGroup;
        }

        private static bool IsDone(ApRuntime runtime, CheckInfo info)
            => runtime != null && runtime.IsChecked(info.Id);

        /// Whether one need line already holds: an AP item the bridge has received, or a
        /// profile flag (a character, map, or crafter licence) set. Needs with no known
        /// source count as not met.
        private static bool NeedMet(ApRuntime runtime, string need)
        {
            if (string.IsNullOrEmpty(need))
                return true;
            // A received item whose name equals the whole need line satisfies it, whatever its
            // prefix. The profile prefixes below are tried only after that.
            if (runtime != null && runtime.HasReceivedItem(need))
                return true;
            if (need.StartsWith("Character: ", StringComparison.Ordinal))
                return GameState.ProfileHasCharacter(need.Substring("Character: ".Length));
            if (need.StartsWith("Map: ", StringComparison.Ordinal))
                return GameState.ProfileHasMap(need.Substring("Map: ".Length));
            // A need with none of the known prefixes counts as unmet.
            return need.StartsWith("Craft: ", StringComparison.Ordinal)
                && GameState.LicensedCrafters.Contains(need.Substring("Craft: ".Length));
        }

        private static void Append(StringBuilder text, ApRuntime runtime, List<CheckInfo> list, int kind, string title)
        {
            var rows = new StringBuilder();
            int count = 0;
            foreach (CheckInfo info in list)
            {
                if (GroupOf(runtime, info) != kind)
                    continue;
                count++;
                rows.Append("  ").Append(DisplayName(info)).AppendLine();
                string what = Details(runtime, info, kind);
                if (what.Length > 0)
                    rows.Append("      <size=70%><color=#9AA3B2>").Append(what).Append("</color></size>").AppendLine();
            }
            // A section with no rows is left out entirely, title included.
            if (count == 0)
                return;
            text.Append(title).Append(" (").Append(count).Append(')').AppendLine().Append(rows);
        }
    }
}
