/*
 * Every half second of unscaled time, Update finds live map tiles, character tiles and the two
 * mode panels. It gets a badge for each one from one of three id-keyed tables and moves it onto
 * that tile's top-left corner, on an overlay canvas that is built on first use. ScanMaps,
 * ScanChars and ScanModes each clear the shared _seen list, add the instance ids they badged, then
 * Prune their own table, so a badge whose tile went inactive or disappeared is destroyed in the
 * same tick. The badge text comes from LocationBook.SummaryFor and the click target from
 * CheckListPanel.Show; each is passed a map id, a character name, or an empty string for the
 * other.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoulstoneAP
{
    /// <summary>
    /// Marks map, character and mode selection tiles with a clickable badge that shows the
    /// check summary; a click opens the check list for that map or character. The badges live
    /// on their own overlay canvas and are re-placed from each tile's rect every 0.5s.
    /// On any exception the scan is simply skipped for that tick.
    /// </summary>
    public sealed class CheckBadges : MonoBehaviour
    {
        /// <summary>
        /// The interval is measured on Time.unscaledTime, so scans keep running while the game is
        /// paused with timeScale at 0.
        /// </summary>
        private const float ScanInterval = 0.5f;
        /// <summary>
        /// Badge background and text colours, applied once when Badge creates the object.
        /// </summary>
        private static readonly Color Fill = new Color(0.11f, 0.12f, 0.16f, 0.92f);
        private static readonly Color Ink = new Color(1.0f, 0.83f, 0.4f, 1.0f);

        /// <summary>
        /// Badges are keyed by the tile component's instance id, with one table per scan so that
        /// each Prune touches only its own kind.
        /// </summary>
        private readonly Dictionary<int, GameObject> _maps = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, GameObject> _chars = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, GameObject> _modes = new Dictionary<int, GameObject>();
        /// <summary>
        /// Ids badged during the current scan. All three scans share this list and each clears it
        /// at its start, so it only holds meaningful data between a scan's loop and its Prune.
        /// </summary>
        private readonly List<int> _seen = new List<int>();
        private RectTransform _layer;
        private float _next;
        /// <summary>
        /// All three Report calls share this timestamp, so the 10 s diagnostic slot goes to
        /// whichever kind reports first in a tick.
        /// </summary>
        private float _nextReport;
        /// <summary>
        /// _warned limits exception logging to the first failure for the component's lifetime;
        /// _logged does the same for the success line in Report.
        /// </summary>
        private bool _warned;
        private bool _logged;

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            // The next time is set before the try, so a tick that throws still waits the full
            // interval before retrying.
            _next = Time.unscaledTime + ScanInterval;
            try
            {
                // Unity's null check is also true once the canvas object has been destroyed, so
                // the overlay is rebuilt in that case too.
                if (_layer == null) Build();
                // An exception in one scan skips the scans after it for this tick.
                ScanMaps();
                ScanChars();
                ScanModes();
            }
            catch (Exception ex)
            {
                // Only the first exception is logged; later failures are dropped silently.
                if (_warned) return;
                _warned = true;
                Plugin.Logger?.LogWarning("CheckBadges: " + ex);
            }
        }

        // ------------------------------------------------------------- Scan

        private void ScanMaps()
        {
            _seen.Clear();
            int total = 0;
            string firstMap = "";
            bool firstRect = false;
            // FindObjectsOfTypeAll also returns inactive objects and assets, which the
            // activeInHierarchy check filters out.
            foreach (MapItem item in Resources.FindObjectsOfTypeAll<MapItem>())
            {
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                // total counts every active tile, including those skipped below, so Report can
                // compare tiles found with badges made.
                total++;
                string map = item.MapId ?? "";
                RectTransform rect = RectOf(item.transform);
                // Diagnostic capture of the first active tile, whether or not it gets a badge.
                if (total == 1) { firstMap = map; firstRect = rect != null; }
                // Tiles with no rect or an empty map id get no badge and are not added to _seen,
                // so any earlier badge for them is pruned.
                if (rect == null || map.Length == 0) continue;
                _seen.Add(item.GetInstanceID());
                string content = LocationBook.SummaryFor(map, "", false);
                GameObject badge = Badge(_maps, item.GetInstanceID(), "Map_" + map, () => CheckListPanel.Show(map, ""));
                // An empty summary shows a bare "!"; a summary S shows as "! S".
                Place(badge, rect, content.Length == 0 ? "!" : "! " + content);
            }
            Prune(_maps);
            Report("map", _maps.Count, total, firstMap, firstRect);
        }

        private void ScanChars()
        {
            _seen.Clear();
            int total = 0;
            string first = "";
            bool firstRect = false;
            foreach (CharacterScreenListItem item in Resources.FindObjectsOfTypeAll<CharacterScreenListItem>())
            {
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                total++;
                // None entries are counted in total but are never badged and never used as the
                // diagnostic first name.
                if (item.CharacterId == CharactersType.None) continue;
                string name = item.CharacterId.ToString();
                RectTransform rect = RectOf(item.transform);
                // first is filled from the first active non-None character; enum names are
                // non-empty, so it is set only once per scan.
                if (first.Length == 0) { first = name; firstRect = rect != null; }
                if (rect == null) continue;
                _seen.Add(item.GetInstanceID());
                string content = LocationBook.SummaryFor("", name, false);
                GameObject badge = Badge(_chars, item.GetInstanceID(), "Char_" + name, () => CheckListPanel.Show("", name));
                Place(badge, rect, content.Length == 0 ? "!" : "! " + content);
            }
            Prune(_chars);
            Report("character", _chars.Count, total, first, firstRect);
        }

        private void ScanModes()
        {
            _seen.Clear();
            int total = 0;
            // Both panel types add into _modes and the same _seen list, and are pruned together
            // after both loops.
            foreach (MapSelectionMasteryScreenPanel panel in Resources.FindObjectsOfTypeAll<MapSelectionMasteryScreenPanel>())
            {
                if (panel == null || !panel.gameObject.activeInHierarchy) continue;
                total++;
                // A mastery panel opens the Unholy Cathedral list and a crusade panel opens the
                // Titan Hunt list; both are map-only.
                AddModeBadge(panel.transform, panel.GetInstanceID(), "Cathedral", "Unholy Cathedral");
            }
            foreach (MapSelectionCrusadeScreenPanel panel in Resources.FindObjectsOfTypeAll<MapSelectionCrusadeScreenPanel>())
            {
                if (panel == null || !panel.gameObject.activeInHierarchy) continue;
                total++;
                AddModeBadge(panel.transform, panel.GetInstanceID(), "Titan", "Titan Hunt");
            }
            Prune(_modes);
            Report("mode", _modes.Count, total, "", true);
        }

        private void AddModeBadge(Transform source, int id, string name, string map)
        {
            RectTransform rect = RectOf(source);
            // Panels without a rect are still counted in total but get no badge, and any earlier
            // badge for them is pruned.
            if (rect == null) return;
            _seen.Add(id);
            string content = LocationBook.SummaryFor(map, "", false);
            GameObject badge = Badge(_modes, id, name, () => CheckListPanel.Show(map, ""));
            Place(badge, rect, content.Length == 0 ? "!" : "! " + content);
        }

        private void Report(string kind, int badges, int found, string first, bool ok)
        {
            // Once badges exist and the book has entries, one success line is logged for the
            // component's lifetime, shared across all kinds, and the rate-limited report is
            // skipped.
            if (badges > 0 && LocationBook.Count > 0)
            {
                if (_logged) return;
                _logged = true;
                Plugin.Logger?.LogInfo("CheckBadges: " + badges + " " + kind + " badges, book=" + LocationBook.Count);
                return;
            }
            // Otherwise a diagnostic line is logged at most once per 10 s across all kinds. Maps
            // run first, so while they stay in this branch the character and mode lines are never
            // reached.
            if (Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 10f;
            Plugin.Logger?.LogInfo("CheckBadges: " + kind + " badges=" + badges + " found=" + found
                + " first='" + first + "' rect=" + ok + " book=" + LocationBook.Count);
        }

        // ---------------------------------------------------------- Overlay

        private void Build()
        {
            GameObject go = new GameObject("SoulstoneAP_Badges");
            // The overlay survives scene loads; tiles from a new scene are picked up on the next
            // scan.
            DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorts below CheckListPanel's canvas at 27000, so an open list covers the
            // badges.
            canvas.sortingOrder = 26000;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Needed for the badge Buttons to receive clicks.
            go.AddComponent<GraphicRaycaster>();
            // Adding a Canvas normally brings a RectTransform; the AddComponent is a fallback.
            _layer = go.GetComponent<RectTransform>();
            if (_layer == null) _layer = go.AddComponent<RectTransform>();
            Plugin.Logger?.LogInfo("CheckBadges: overlay canvas ready");
        }

        /// <summary>
        /// Tries the target itself, then its own component, then the first one in its children
        /// (including inactive ones), then one in its parents; returns null only when none exist.
        /// </summary>
        private static RectTransform RectOf(Transform target)
        {
            if (target == null) return null;
            RectTransform rect = target as RectTransform;
            if (rect != null) return rect;
            rect = target.GetComponent<RectTransform>();
            if (rect != null) return rect;
            rect = target.GetComponentInChildren<RectTransform>(true);
            return rect != null ? rect : target.GetComponentInParent<RectTransform>();
        }

        private GameObject Badge(Dictionary<int, GameObject> table, int id, string name, Action onClick)
        {
            GameObject existing;
            // A live badge is reused; a destroyed one compares equal to null and is rebuilt under
            // the same id.
            if (table.TryGetValue(id, out existing) && existing != null) return existing;
            GameObject go = new GameObject("AP_Badge_" + name);
            Image bg = go.AddComponent<Image>();
            // Adding the Image created the RectTransform, so this lookup succeeds.
            RectTransform rect = go.GetComponent<RectTransform>();
            // worldPositionStays false keeps the layout values set below relative to the overlay.
            rect.SetParent(_layer, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Placeholder size; Place overwrites it every tick.
            rect.sizeDelta = new Vector2(78f, 22f);
            bg.color = Fill;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = bg;
            // No transition, so the fill colour never tints on hover or press.
            button.transition = Selectable.Transition.None;
            // The action is captured per badge, so a reused badge keeps the map or character from
            // its first creation.
            button.onClick.AddListener(new Action(() => onClick()));
            GameObject textGo = new GameObject("Text");
            textGo.transform.SetParent(rect, false);
            TextMeshProUGUI text = textGo.AddComponent<TextMeshProUGUI>();
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = Vector2.zero;
            text.rectTransform.offsetMax = Vector2.zero;
            text.fontSize = 12f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Ink;
            // The text ignores raycasts so that clicks land on the Image that drives the Button.
            text.raycastTarget = false;
            table[id] = go;
            return go;
        }

        private void Place(GameObject badge, RectTransform target, string content)
        {
            if (badge == null || target == null) return;
            // Anchored at the tile's top-left corner.
            Vector3 world = target.TransformPoint(new Vector3(target.rect.xMin, target.rect.yMax, 0f));
            // A null camera converts as for a Screen Space Overlay canvas; the result is then
            // mapped into the overlay's local space.
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, world);
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_layer, screen, null, out local)) return;  // unresolved: keep last position
            RectTransform rect = badge.GetComponent<RectTransform>();
            if (rect == null) return;
            // Width grows by 7 per character from a base of 16 and is clamped: "!" gives 23,
            // raised to 26; a 6-character text gives 58; 15 characters give 121, capped at 100.
            float width = Mathf.Clamp(16f + content.Length * 7f, 26f, 100f);
            rect.sizeDelta = new Vector2(width, 22f);
            // local is relative to the overlay's centre pivot, matching the badge's centre
            // anchors. Shifting right by half the width minus 2 puts the badge's left edge 2 units
            // left of the corner, and 14 down puts its 22-high top edge 3 units below the corner.
            rect.anchoredPosition = local + new Vector2(width * 0.5f - 2f, -14f);
            TextMeshProUGUI text = badge.GetComponentInChildren<TextMeshProUGUI>();
            // The text is assigned only when it has changed.
            if (text != null && text.text != content) text.text = content;
        }

        private void Prune(Dictionary<int, GameObject> table)
        {
            // Keys are gathered first because the dictionary cannot be modified while it is being
            // enumerated.
            List<int> dead = new List<int>();
            foreach (KeyValuePair<int, GameObject> pair in table)
                if (!_seen.Contains(pair.Key)) dead.Add(pair.Key);
            foreach (int id in dead)
            {
                GameObject go;
                // Entries whose object was already destroyed elsewhere are simply removed.
                if (table.TryGetValue(id, out go) && go != null) Destroy(go);
                table.Remove(id);
            }
        }
    }
}
