/*
 * Bridges the mod and the game's saved player profile: it reads the active profile into a
 * GameSnapshot or JSON, lists the game's catalog of content, and applies grants and admin edits
 * such as characters, maps, currencies, materials and curse tiers. Nearly every public entry first
 * calls TryGetProfile, which only succeeds when the selected save slot matches the configured
 * allowed profile. It then changes the Il2Cpp profile objects in place and calls Save with the
 * save file kinds it touched. Save repairs null map collections before map data is written and
 * refuses while a save is in flight. Crafting licences live in a case-insensitive set mirrored to
 * the mod's config, and the curse tier guard keeps a timestamp so it sweeps at most every three
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MilkshakeDev.UnityUtilities.Util;
using UnityEngine;
namespace SoulstoneAP;
/// <summary>
/// Reads and writes the profile the game already keeps. Everything here happens on the
/// game's main thread, which is the only place Il2Cpp objects may be touched.
/// </summary>
internal static class GameState
{
    /// <summary>
    /// Every use goes through ?. so logging is simply skipped while this is unset.
    /// </summary>
    public static ManualLogSource Log;
    public static bool WeaponsFromItems;
    public static bool MapsFromItems;
    /// <summary>The map every profile must be able to play.</summary>
    public const string StartingMap = "SurvivorsDesert";
    /// <summary>
    /// Latches only after a profile was found, so calls made before a save slot is picked keep
    /// retrying; once set, the starting map is never checked again this session.
    /// </summary>
    static bool _startingMapEnsured;
    /// <summary>When set, crafting is limited to licensed characters.</summary>
    public static bool CraftLicences;
    // ---------------------------------------------------------------- profile
    /// <summary>
    /// Writes the starting map entry once the allowed profile is active, so a run can
    /// always be started.
    /// </summary>
    public static void EnsureStartingMap()
    {
        if (_startingMapEnsured)
        {
            return;
        }
        // Without an allowed profile nothing is marked, so the next call tries again.
        if (!TryGetProfile(out var profile, out _))
        {
            return;
        }
        // Set before the write so a failure inside the try is logged once and not retried on every
        // later call.
        _startingMapEnsured = true;
        try
        {
            // HasMap compares ids ignoring case, so an existing entry in any casing counts as
            // present.
            if (!HasMap(profile, StartingMap))
            {
                AddMapEntry(profile, StartingMap);
                // Only the map data file is written because only the map list changed.
                Save(PlayerDataUtil.SaveFileKind.MapData);
                Log?.LogInfo($"wrote the starting map entry ({StartingMap}) - it must always be playable");
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"starting map entry: {e.Message}");
        }
    }

    /// <summary>
    /// The character part of a weapon id: the "Weapon" prefix is dropped and everything
    /// from the first dash on is cut off.
    /// </summary>
    public static string CharacterOfWeapon(string weaponId)
    {
        // Null or empty ids yield no character, which makes CanCraft refuse them.
        if (string.IsNullOrEmpty(weaponId))
        {
            return null;
        }
        // The prefix check ignores case. Example: "WeaponKnight-2" becomes "Knight-2" here, and
        // the cut at the dash below gives "Knight".
        var s = weaponId.StartsWith("Weapon", StringComparison.OrdinalIgnoreCase)
            ? weaponId.Substring("Weapon".Length)
            : weaponId;
        var dash = s.IndexOf('-');
        // A dash at index 0 is not treated as a separator, so "Weapon-X" returns "-X"; with no
        // dash the whole remainder is returned.
        return dash > 0 ? s.Substring(0, dash) : s;
    }

    /// <summary>
    /// True when this weapon may be crafted: licences must be on and the weapon's
    /// character must hold one.
    /// </summary>
    public static bool CanCraft(string weaponId)
    {
        // With licences off no weapon passes, whatever LicensedCrafters holds.
        if (!CraftLicences)
        {
            return false;
        }
        var character = CharacterOfWeapon(weaponId);
        // Contains ignores case because the set was built with OrdinalIgnoreCase.
        return !string.IsNullOrEmpty(character) && LicensedCrafters.Contains(character);
    }

    /// <summary>Loads the remembered licences from the mod's config file.</summary>
    public static void LoadLicences()
    {
        // Cleared first so a reload replaces, rather than adds to, the licences already in memory.
        LicensedCrafters.Clear();
        var saved = Plugin.LicensedCrafters?.Value;
        if (string.IsNullOrEmpty(saved))
        {
            return;
        }
        // The config holds a comma separated list; e.g. " Knight, ,Mage" yields Knight and Mage,
        // the blank piece being dropped after trimming, and repeats collapse in the
        // case-insensitive set.
        foreach (var name in saved.Split(','))
        {
            var c = name.Trim();
            if (!string.IsNullOrEmpty(c))
            {
                LicensedCrafters.Add(c);
            }
        }
    }

    /// <summary>
    /// Writes the in-memory licences back as one comma joined string and saves the config; the
    /// order follows the set's enumeration, not grant order. Does nothing when the config entry is
    /// absent.
    /// </summary>
    public static void SaveLicences()
    {
        if (Plugin.LicensedCrafters is null)
        {
            return;
        }
        Plugin.LicensedCrafters.Value = string.Join(",", LicensedCrafters);
        // Instance may be null, in which case the value is set in memory but the config file is
        // not written.
        Plugin.Instance?.Config.Save();
    }

    /// <summary>Revokes every licence, here and in the remembered config.</summary>
    public static void ResetLicences()
    {
        // Clearing before saving stores an empty string, which LoadLicences reads back as no
        // licences.
        LicensedCrafters.Clear();
        SaveLicences();
    }

    /// <summary>
    /// Succeeds only when Global.PlayerProfile is readable, not null and its Index equals the
    /// configured allowed profile; each failure sets a readable error that Grant, Save and the JSON
    /// builders pass on.
    /// </summary>
    static bool TryGetProfile(out PlayerProfile profile, out string error)
    {
        profile = null;
        error = null;
        try
        {
            // Reading the game global may throw while the game is not ready, so it has its own
            // try.
            profile = Global.PlayerProfile;
        }
        catch (Exception e)
        {
            error = $"could not read Global.PlayerProfile: {e.Message}";
            return false;
        }
        if (profile is null)
        {
            // The allowed slot number is included so the message tells the player which slot to
            // pick.
            error = $"no save slot selected yet - pick save slot {Plugin.AllowedProfile.Value} in game";
            return false;
        }
        int index;
        try
        {
            index = profile.Index;
        }
        catch (Exception e)
        {
            error = $"could not read profile index: {e.Message}";
            return false;
        }
        // Example: with AllowedProfile 2 and slot 0 active, the error reads "profile 0 is active
        // but only profile 2 may be used" and nothing is read or written.
        if (index != Plugin.AllowedProfile.Value)
        {
            error = $"profile {index} is active but only profile {Plugin.AllowedProfile.Value} may be used";
            return false;
        }
        return true;
    }

    // --------------------------------------------------------------- reading

    public static GameSnapshot Snapshot()
    {
        // Returns null without an allowed profile. Each section has its own try, so a failure
        // loses only that section's remaining entries and later sections still load; the per-entry
        // try in matches, rituals and sigils drops only the entry that throws.
        if (!TryGetProfile(out var profile, out _))
        {
            return null;
        }
        var snap = new GameSnapshot();
        try
        {
            // Only the map id and normal mode completeness are kept; affix data is not part of the
            // snapshot.
            foreach (var m in profile.MapProgression.MapProgression)
            {
                if (m is null)
                {
                    continue;
                }
                // Null map ids become "" so consumers never see null.
                snap.Maps.Add(new MapState { Id = m.MapId ?? "", Completeness = m.NormalModeCompleteness });
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"snapshot maps: {e.Message}");
        }
        try
        {
            foreach (var a in profile.AchievementProgression.Achievements)
            {
                if (a is null)
                {
                    continue;
                }
                // An achievement counts as done once it has an unlock date or its progression is
                // 0.999 or more; AchievementDone uses the same rule.
                snap.Achievements.Add(new AchievementState
                {
                    Id = a.AchievementId ?? "",
                    Done = a.UnlockDateAsTicks > 0 || a.Progression >= 0.999f
                });
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"snapshot achievements: {e.Message}");
        }
        try
        {
            // Every recorded match is copied whatever its result; Victory is true only for
            // MatchResult.Victory.
            foreach (var st in profile.GameStats.AllStatsPerMatch)
            {
                if (st is null)
                {
                    continue;
                }
                try
                {
                    // Enums are stored as ints so the record does not depend on the game's enum
                    // types.
                    snap.Matches.Add(new MatchRecord
                    {
                        MapId = st.MapId ?? "",
                        CharacterId = st.CharacterIdString ?? "",
                        WeaponId = st.WeaponId ?? "",
                        CurseLevel = st.AffixLevel,
                        Victory = st.Result == MatchResult.Victory,
                        GameMode = (int)st.GameMode,
                        EndlessLevel = st.EndlessLevel,
                        EndlessCompletedPercent = st.EndlessCompletedPercent,
                        EndlessType = (int)st.EndlessType
                    });
                }
                catch (Exception e)
                {
                    Log?.LogDebug($"snapshot match skipped: {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"snapshot matches: {e.Message}");
        }
        try
        {
            foreach (var m in profile.MasteryProgression.Progress)
            {
                if (m is null)
                {
                    continue;
                }
                try
                {
                    snap.Rituals.Add(new TierProgress
                    {
                        CharacterId = m.CharacterIdString ?? m.CharacterId ?? "",
                        Tier = (int)m.CharacterMasteryDifficultyTier,
                        DynamicLevel = m.CharacterMasteryDynamicLevel
                    });
                }
                catch (Exception e)
                {
                    Log?.LogDebug($"snapshot ritual skipped: {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"snapshot rituals: {e.Message}");
        }
        try
        {
            foreach (var c in profile.CrusadeProgression.Progress)
            {
                if (c is null)
                {
                    continue;
                }
                try
                {
                    snap.Sigils.Add(new TierProgress
                    {
                        CharacterId = c.CharacterIdString ?? c.CharacterId ?? "",
                        Tier = (int)c.DifficultyTier,
                        DynamicLevel = c.DynamicLevel
                    });
                }
                catch (Exception e)
                {
                    Log?.LogDebug($"snapshot sigil skipped: {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"snapshot sigils: {e.Message}");
        }
        // Runs after all profile sections so the injected entries join a complete snapshot.
        EndgameChecks.AppendInjected(snap);
        return snap;
    }

    /// <summary>The whole profile state as JSON for the Python side.</summary>
    public static string SnapshotJson()
    {
        // The builder is chained: Name sets the key and Value writes it, and every Start must be
        // matched by an End before ToString.
        var j = new Json().StartObject();
        // Without an allowed profile the reply is just ok:false plus the reason from
        // TryGetProfile.
        if (!TryGetProfile(out var profile, out var error))
        {
            j.Name("ok").Value(false);
            j.Name("error").Value(error);
            return j.EndObject().ToString();
        }
        j.Name("ok").Value(true);
        j.Name("profile").Value(profile.Index);
        string pname = null;
        // The profile name is optional; any failure to read it leaves null.
        try { pname = profile.Metadata?.ProfileName; } catch { }
        j.Name("profileName").Value(pname);

        j.Name("characters").StartArray();
        try
        {
            foreach (var id in profile.UnlockedCharacters.UnlockedCharacterIds)
            {
                if (id is not null)
                {
                    j.Value(id);
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"characters: {e.Message}");
        }
        // EndArray sits outside the try so the array is closed even when enumeration throws part
        // way.
        j.EndArray();

        j.Name("weapons").StartArray();
        try
        {
            foreach (var id in profile.UnlockedWeapons.UnlockedWeaponIds)
            {
                if (id is not null)
                {
                    j.Value(id);
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"weapons: {e.Message}");
        }
        j.EndArray();

        j.Name("maps").StartArray();
        try
        {
            foreach (var m in profile.MapProgression.MapProgression)
            {
                if (m is null)
                {
                    continue;
                }
                j.StartObject();
                j.Name("id").Value(m.MapId ?? "");
                j.Name("normal").Value(m.NormalModeCompleteness);
                // Affix read errors are swallowed silently, leaving an empty or partial array for
                // that map.
                j.Name("affixes").StartArray();
                try
                {
                    foreach (var a in m.CompletedAffixes)
                    {
                        if (a is not null)
                        {
                            j.Value(a);
                        }
                    }
                }
                catch
                {
                }
                j.EndArray();
                j.Name("tiers").StartArray();
                try
                {
                    foreach (var t in m.AffixTierProgression)
                    {
                        // Only real tier entries count.
                        if (t is null || (int)t.Tier <= 0)
                        {
                            continue;
                        }
                        j.StartObject();
                        // The tier enum is written as its integer value.
                        j.Name("tier").Value((int)t.Tier);
                        j.Name("progress").Value(t.Progression);
                        j.EndObject();
                    }
                }
                catch (Exception e)
                {
                    Log?.LogDebug($"map tiers: {e.Message}");
                }
                j.EndArray();
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"maps: {e.Message}");
        }
        j.EndArray();

        j.Name("charactersProgress").StartArray();
        try
        {
            foreach (var c in profile.CharacterProgression.Progress)
            {
                if (c is null)
                {
                    continue;
                }
                j.StartObject();
                j.Name("id").Value(c.CharacterIdString ?? "");
                j.Name("prestigeLevel").Value(c.CharacterPrestigeLevel);
                j.Name("prestige").Value(c.CharacterPrestige);
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"charactersProgress: {e.Message}");
        }
        j.EndArray();

        j.Name("achievements").StartArray();
        try
        {
            foreach (var a in profile.AchievementProgression.Achievements)
            {
                if (a is null)
                {
                    continue;
                }
                j.StartObject();
                j.Name("id").Value(a.AchievementId ?? "");
                j.Name("progress").Value(a.Progression);
                // Here done depends only on the unlock date, while Snapshot also accepts
                // progression of 0.999 or more.
                j.Name("done").Value(a.UnlockDateAsTicks > 0);
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"achievements: {e.Message}");
        }
        j.EndArray();

        j.Name("runes").StartArray();
        try
        {
            // RuneNodes.Owned decides which rune ids count as owned in this profile.
            foreach (var id in RuneNodes.Owned(profile))
            {
                j.Value(id);
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"runes: {e.Message}");
        }
        j.EndArray();

        // Endgame tasks judged done from the current snapshot.
        j.Name("endgame").StartArray();
        try
        {
            // Snapshot runs TryGetProfile again and may return null, in which case the endgame
            // array stays empty.
            var snap = Snapshot();
            if (snap is not null)
            {
                foreach (var id in EndgameChecks.Evaluate(snap))
                {
                    j.Value(id);
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"endgame: {e.Message}");
        }
        j.EndArray();

        return j.EndObject().ToString();
    }

    /// <summary>Every character, weapon, map, tier, rune and achievement the game knows about.</summary>
    public static string CatalogJson()
    {
        // Unlike the snapshot, the catalog reads only the game's global collections and needs no
        // selected profile.
        var j = new Json().StartObject();
        j.Name("characters").StartArray();
        try
        {
            foreach (var c in Global.CharacterCollection.Characters)
            {
                if (c is null)
                {
                    continue;
                }
                j.StartObject();
                // Character ids come from the enum, so the catalog lists enum names.
                j.Name("id").Value(c.CharacterId.ToString());
                j.Name("auto").Value(c.AutoUnlock);
                j.Name("hidden").Value(c.Hidden);
                j.Name("unavailable").Value(c.Unavailable);
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"catalog characters: {e.Message}");
        }
        j.EndArray();

        j.Name("weapons").StartArray();
        try
        {
            foreach (var per in Global.WeaponCollection.WeaponsPerCharacter)
            {
                if (per is null)
                {
                    continue;
                }
                // Each weapon takes the character of the group it is listed under.
                var character = per.CharacterId.ToString();
                foreach (var w in per.Definitions)
                {
                    if (w is null)
                    {
                        continue;
                    }
                    j.StartObject();
                    j.Name("id").Value(w.WeaponId ?? "");
                    j.Name("character").Value(character);
                    j.Name("auto").Value(w.AutoUnlock);
                    j.Name("hidden").Value(w.Hidden);
                    j.Name("mainSkill").Value(w.MainSkillId ?? "");
                    j.EndObject();
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"catalog weapons: {e.Message}");
        }
        j.EndArray();

        j.Name("maps").StartArray();
        try
        {
            foreach (var m in Global.MapCollection.Maps)
            {
                if (m is null)
                {
                    continue;
                }
                j.StartObject();
                j.Name("id").Value(m.MapId ?? "");
                j.Name("numericId").Value(m.NumericalId);
                j.Name("biome").Value(m.Biome.ToString());
                j.Name("unavailable").Value(m.Unavailable);
                j.Name("ignore").Value(m.IgnoreInMapList);
                j.Name("crusade").Value(m.IsCrusadeMap);
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"catalog maps: {e.Message}");
        }
        j.EndArray();

        j.Name("affixTiers").StartArray();
        try
        {
            var coll = Global.AffixCollection;
            // A null affix collection yields an empty array instead of an error.
            if (coll != null)
            {
                foreach (var t in coll.AffixTiers)
                {
                    if (t == null)
                    {
                        continue;
                    }
                    var n = (int)t.Tier;
                    // Tiers numbered 0 or below are skipped, matching the tier filter in
                    // SnapshotJson.
                    if (n <= 0)
                    {
                        continue;
                    }
                    j.StartObject();
                    j.Name("tier").Value(n);
                    // The required curse level is asked of the game per tier.
                    j.Name("requiredCurse").Value(coll.GetRequiredCurseLevelForTier(t.Tier));
                    j.EndObject();
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"catalog affix tiers: {e.Message}");
        }
        j.EndArray();

        j.Name("runes").StartArray();
        try
        {
            foreach (var n in RuneNodes.All())
            {
                j.StartObject();
                j.Name("id").Value(n.RuneId);
                j.Name("node").Value(n.NodeId);
                j.Name("character").Value(n.Character);
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"catalog runes: {e.Message}");
        }
        j.EndArray();

        j.Name("achievements").StartArray();
        try
        {
            // These are achievement definitions, not progress; disabled, hidden and reward type
            // come from the definition.
            foreach (var a in Global.AchievementCollection.AllAchievements)
            {
                if (a == null)
                {
                    continue;
                }
                j.StartObject();
                j.Name("id").Value(a.Id ?? "");
                j.Name("disabled").Value(a.Disabled);
                j.Name("hidden").Value(a.HiddenUntilCompleted);
                j.Name("rewardType").Value(a.RewardType.ToString());
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"catalog achievements: {e.Message}");
        }
        j.EndArray();

        return j.EndObject().ToString();
    }

    // --------------------------------------------------------------- writing

    /// <summary>Grants one already-earned item. Returns "OK ..." or "ERR ...".</summary>
    public static string Grant(string item)
    {
        // The config switch is checked before anything else, so with grants disabled even
        // malformed items get this reply.
        if (!Plugin.EnableGrants.Value)
        {
            return "ERR grants are disabled in the config";
        }
        if (!TryGetProfile(out var profile, out var error))
        {
            return $"ERR {error}";
        }
        // Items take the form kind:name split at the first colon; e.g. "souls:minor:25" gives kind
        // "souls" and name "minor:25". A missing colon or one at index 0 is rejected.
        var colon = item.IndexOf(':');
        if (colon <= 0)
        {
            return $"ERR malformed item '{item}'";
        }
        // Only the kind is lowercased; the name keeps its case and each case decides how to
        // compare it.
        var kind = item.Substring(0, colon).ToLowerInvariant();
        var name = item.Substring(colon + 1);
        // Raised for the whole switch and cleared in finally, so it is reset on every return and
        // exception.
        ItemGating.Granting = true;
        try
        {
            switch (kind)
            {
                case "char":
                    // Parsing ignores case; a result of Unkown is treated the same as a failed
                    // parse.
                    if (!Enum.TryParse<CharactersType>(name, true, out var ct) || ct == CharactersType.Unkown)
                    {
                        return $"ERR unknown character '{name}'";
                    }
                    // The name as typed is compared, ignoring case, with the stored character ids.
                    if (HasCharacter(profile, name))
                    {
                        return $"OK already unlocked {name}";
                    }
                    profile.UnlockedCharacters.AddUnlockedCharacter(ct);
                    // A progression entry is added alongside the unlock when missing, before the
                    // progression file is saved.
                    EnsureCharacterProgress(profile, ct, name);
                    Log?.LogInfo($"granted character {name}");
                    SyncAchievements(profile, unlockCharacter: true);
                    // Core profile, character progression, achievements and settings are all
                    // written since each may have changed.
                    Save(PlayerDataUtil.SaveFileKind.CoreProfileData,
                         PlayerDataUtil.SaveFileKind.CharactersProgression,
                         PlayerDataUtil.SaveFileKind.AchievementsProgression,
                         PlayerDataUtil.SaveFileKind.SettingsProgression);
                    RefreshWeaponScreens();
                    return $"OK unlocked character {name}";
                case "weapon":
                    if (HasWeapon(profile, name))
                    {
                        return $"OK already unlocked {name}";
                    }
                    // The weapon id is added as given, with no lookup in the weapon catalog.
                    profile.UnlockedWeapons.UnlockedWeaponIds.Add(name);
                    Log?.LogInfo($"granted weapon {name}");
                    SyncAchievements(profile, unlockWeapon: true);
                    Save(PlayerDataUtil.SaveFileKind.WeaponsUnlock,
                         PlayerDataUtil.SaveFileKind.AchievementsProgression,
                         PlayerDataUtil.SaveFileKind.SettingsProgression);
                    RefreshWeaponScreens();
                    return $"OK unlocked weapon {name}";
                case "craft":
                    // Crafting licence for a character.
                    if (string.IsNullOrEmpty(name))
                    {
                        return "ERR missing character";
                    }
                    if (LicensedCrafters.Contains(name))
                    {
                        return $"OK already licensed {name}";
                    }
                    // Licences live only in the mod's config, so no game save file is written.
                    LicensedCrafters.Add(name);
                    SaveLicences();
                    Log?.LogInfo($"granted crafting licence for {name}");
                    return $"OK crafting licence {name}";
                case "curse":
                {
                    // Example: "curse:3" gives tier 3; zero, negative or non-numeric values are
                    // rejected.
                    if (!int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tier) || tier <= 0)
                    {
                        return $"ERR bad curse tier '{name}'";
                    }
                    // Every tier up to the target is marked played on every map.
                    var written = 0;
                    // Example: tier 3 on five maps with no tier data writes 15 entries; tiers
                    // already at full progression are not counted.
                    foreach (var m in profile.MapProgression.MapProgression)
                    {
                        if (m is null)
                        {
                            continue;
                        }
                        for (var t = 1; t <= tier; t++)
                        {
                            if (EnsureTier(m, (AffixTier)t))
                            {
                                written++;
                            }
                        }
                    }
                    Log?.LogInfo($"granted curse tier {tier} ({written} map/tier entries written)");
                    // Remembered for the tier guard; only ever raised.
                    if (Plugin.GrantedCurseTier is not null && tier > Plugin.GrantedCurseTier.Value)
                    {
                        // TickTierGuard reads this value, so raising it widens the range of tiers
                        // the guard leaves untouched.
                        Plugin.GrantedCurseTier.Value = tier;
                    }
                    // Only map data changed, so only that file is saved.
                    Save(PlayerDataUtil.SaveFileKind.MapData);
                    return $"OK unlocked curse tier {tier}";
                }
                case "resource":
                {
                    // Percent of the stock to grant; defaults to 10 and is capped at 200.
                    var percent = 10.0;
                    // double.TryParse writes 0 on failure, which the range check below turns back
                    // into 10.
                    if (!string.IsNullOrEmpty(name))
                    {
                        double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out percent);
                    }
                    // Anything outside (0, 200] falls back to 10; e.g. "250" gives 10, "35" gives
                    // 35.
                    if (percent <= 0 || percent > 200)
                    {
                        percent = 10.0;
                    }
                    // Half the time the cache pays character experience instead.
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        // Null means no character could be levelled; the code then falls through
                        // to the resource share.
                        var xp = GrantCharacterXp(profile, percent, out var xpDetail);
                        if (xp is not null)
                        {
                            return xp;
                        }
                        Log?.LogInfo($"resource cache XP roll found nobody to level: {xpDetail} - paying resources instead");
                    }
                    return ResourceShare(profile, percent);
                }
                case "weaponcap":
                {
                    // Null becomes "", which fails to parse and is rejected below.
                    var spec = (name ?? "").Trim();
                    int v;
                    // "unlimited" matches in any case, "max" and "-1" only as written; all three
                    // map to -1.
                    if (spec.Equals("unlimited", StringComparison.OrdinalIgnoreCase) || spec == "max" || spec == "-1")
                    {
                        v = -1;
                    }
                    else if (!int.TryParse(spec, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v <= 0)
                    {
                        return $"ERR bad weapon cap '{name}'";
                    }
                    // Only ever raised; -1 means unlimited.
                    var stored = Plugin.GrantedWeaponCap?.Value ?? 1;
                    // Example: stored 3 and v 5 stores 5; v 2 keeps 3; once stored is -1 nothing
                    // changes it. A missing config entry reads as 1.
                    if (stored >= 0 && (v < 0 || v > stored))
                    {
                        Plugin.GrantedWeaponCap.Value = v;
                        // The config is written at once so the cap survives a restart.
                        Plugin.Instance?.Config.Save();
                    }
                    var shown = v < 0 ? "unlimited" : "+" + v;
                    Log?.LogInfo($"weapon upgrade cap -> {shown} (was {(stored < 0 ? "unlimited" : "+" + stored.ToString())})");
                    return $"OK weapon upgrades allowed to {shown}";
                }
                case "map":
                    if (string.IsNullOrEmpty(name))
                    {
                        return "ERR missing map id";
                    }
                    // The id is recorded before the presence check, so an already unlocked map is
                    // still added to GrantedMaps.
                    GrantedMaps.Add(name);
                    if (HasMap(profile, name))
                    {
                        return $"OK already unlocked {name}";
                    }
                    AddMapEntry(profile, name);
                    Log?.LogInfo($"granted map {name}");
                    Save(PlayerDataUtil.SaveFileKind.MapData);
                    return $"OK unlocked map {name}";
                case "mode":
                {
                    // A game mode is unlocked by completing the achievement it requires.
                    if (!TryResolveMode(name, out var mode, out var modeName))
                    {
                        return $"ERR unknown game mode '{name}'";
                    }
                    // No achievement is completed for modes that start unlocked.
                    if (mode.UnlockedByDefault)
                    {
                        return $"OK {modeName} is unlocked by default";
                    }
                    var required = mode.GameModeData?.RequiredAchievement;
                    if (required == null)
                    {
                        return $"OK {modeName} needs no unlock";
                    }
                    // Uses the same done rule as Snapshot, so an achievement at 0.999 progression
                    // counts as complete.
                    if (AchievementDone(profile, required.Id))
                    {
                        return $"OK {modeName} already unlocked";
                    }
                    // Through the game's own method, so it records the unlock as a real completion does.
                    Global.AchievementCollection.CompleteSpecificAchievement(
                        required.Id, profile.AchievementProgression, profile.TrackableUnlocks);
                    Log?.LogInfo($"granted mode {modeName} via achievement {required.Id}");
                    SyncAchievements(profile);
                    Save(PlayerDataUtil.SaveFileKind.AchievementsProgression,
                         PlayerDataUtil.SaveFileKind.SettingsProgression);
                    return $"OK unlocked {modeName}";
                }
                case "rune":
                {
                    // A rune is a node in the character's skill tree.
                    var node = RuneNodes.FindNode(name);
                    // RuneNodes.FindNode decides how the name maps to a node; null means no match.
                    if (node == null)
                    {
                        return $"ERR unknown rune '{name}'";
                    }
                    // Ownership is looked up by the node's IdHash, not by the rune name.
                    if (HasSkillNode(profile, node.IdHash))
                    {
                        return $"OK already unlocked {name}";
                    }
                    profile.SkillTree.Add(1, node);
                    Log?.LogInfo($"granted rune {name} as skill node {node.Id}");
                    // Only the skill tree achievement checks run for a rune.
                    SyncAchievements(profile, unlockRune: true);
                    Save(PlayerDataUtil.SaveFileKind.SkillTree,
                         PlayerDataUtil.SaveFileKind.AchievementsProgression,
                         PlayerDataUtil.SaveFileKind.SettingsProgression);
                    return $"OK unlocked rune {name}";
                }
                case "souls":
                {
                    // "souls:minor:25"; a plain number means minor.
                    var key = "minor";
                    var amountText = name;
                    // The name may carry its own colon; e.g. "corrupted:40" gives key corrupted
                    // and amount 40, while "25" keeps key minor.
                    var sep = name.IndexOf(':');
                    if (sep > 0)
                    {
                        key = name.Substring(0, sep);
                        amountText = name.Substring(sep + 1);
                    }
                    if (!int.TryParse(amountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount))
                    {
                        return $"ERR bad soul amount '{amountText}'";
                    }
                    // TryAddCurrency normalises the key and reports the field it changed, which
                    // the reply shows.
                    if (!TryAddCurrency(profile.Currencies, key, amount, out var field))
                    {
                        return $"ERR unknown soulstone '{key}' - use minor, corrupted, vile, wicked, hateful or rogue";
                    }
                    Log?.LogInfo($"granted {amount} {field}");
                    // Only the currency part of the core profile is written.
                    Save(PlayerDataUtil.SaveFileKind.CurrencyCoreProfileData);
                    return $"OK granted {amount} {field}";
                }
                default:
                    // The kind appears lowercased in the reply.
                    return $"ERR unknown item kind '{kind}'";
            }
        }
        catch (Exception e)
        {
            // The whole exception goes to the log while the reply carries only its type name and
            // message.
            Log?.LogError($"grant {item} failed: {e}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
        finally
        {
            ItemGating.Granting = false;
        }
    }
    /// <summary>
    /// Runs the game's own achievement checks for what was just granted, so the
    /// matching achievements register as complete in the save.
    /// </summary>
    static void SyncAchievements(PlayerProfile profile, bool unlockCharacter = false, bool unlockWeapon = false, bool unlockRune = false)
    {
        // Each flag selects the game's own update methods for that unlock type; with no flags none
        // run. Failures are logged as warnings and never reach Grant.
        try
        {
            var coll = Global.AchievementCollection;
            // Without the collection nothing is checked, and the grant itself still stands.
            if (coll == null)
            {
                return;
            }
            var progress = profile.AchievementProgression;
            var trackable = profile.TrackableUnlocks;
            if (unlockCharacter)
            {
                coll.UpdateUnlockCharacterAchievements(profile.UnlockedCharacters, progress, trackable);
                coll.UpdateUnlockCharacterCountAchievements(profile.UnlockedCharacters, progress, trackable);
                // Unlocking a character can also change achievements that count characters at a
                // prestige level, so that check runs as well.
                coll.UpdateReachPrestigeLevelWithMultipleCharactersAchievements(
                    profile.UnlockedCharacters, profile.CharacterProgression, progress, trackable);
            }
            if (unlockRune)
            {
                coll.UpdateUnlockSkillTreeAchievements(profile.SkillTree, progress, trackable);
                coll.UpdateCompleteCharacterSkillTreeCountAchievements(
                    profile.CompletedCharacterSkillTrees, progress, trackable);
            }
            if (unlockWeapon)
            {
                coll.UpdateCraftWeaponAchievements(profile.UnlockedWeapons, progress, trackable);
                coll.UpdateCraftAllCharacterWeaponsAchievements(
                    profile.UnlockedCharacters, profile.UnlockedWeapons, progress, trackable);
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"achievement refresh: {e.Message}");
        }
    }
    /// <summary>
    /// Makes open weapon screens rebuild from the profile now rather than after a
    /// restart.
    /// </summary>
    static void RefreshWeaponScreens()
    {
        try
        {
            // FindObjectsOfType returns the active panels in the scene; each goes through
            // RebuildBlacksmith.
            foreach (var panel in UnityEngine.Object.FindObjectsOfType<CraftingScreenPanel>())
            {
                RebuildBlacksmith(panel);
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"blacksmith refresh: {e.Message}");
        }
        // The two panel types have separate try blocks so a failure in one does not skip the
        // other.
        try
        {
            foreach (var panel in UnityEngine.Object.FindObjectsOfType<CharacterScreenPanel>())
            {
                // Panels that are not set up are left alone.
                if (panel != null && panel.IsSetUp)
                {
                    panel.ForceWeaponAreaRebuild();
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"character screen refresh: {e.Message}");
        }
    }

    /// <summary>Rebuilds the blacksmith's weapon rows for the character of the selected weapon.</summary>
    static void RebuildBlacksmith(CraftingScreenPanel panel)
    {
        // Needs a set up panel with a selected weapon; without one there is nothing to rebuild.
        if (panel == null || !panel.IsSetUp)
        {
            return;
        }
        WeaponDefinition def = null;
        CharactersType ch = default;
        try
        {
            var sel = panel.CurrentSelectedWeapon;
            if (sel == null || sel.Definition is null)
            {
                return;
            }
            // The lookup fills def and ch through ref; only ch, the weapon's character, is used to
            // rebuild the rows.
            if (!Global.WeaponCollection.TryGetWeaponDefinitionById(sel.Definition.WeaponId, ref def, ref ch))
            {
                return;
            }
            panel.SetupCharacterWeapons(ch);
            // Notifications are refreshed after the rows are rebuilt.
            panel.UpdateNotifications();
        }
        catch (Exception e)
        {
            Log?.LogDebug($"blacksmith rebuild: {e.Message}");
        }
    }

    /// <summary>Writes the named save files for the current profile. Returns "OK", "BUSY" or "ERR ...".</summary>
    public static string Save(params PlayerDataUtil.SaveFileKind[] kinds)
    {
        // The profile check comes first, so even an empty request returns ERR when the wrong slot
        // is active.
        if (!TryGetProfile(out var profile, out var error))
        {
            return $"ERR {error}";
        }
        if (kinds is null || kinds.Length == 0)
        {
            // An empty request still needs the allowed profile but writes nothing.
            return "OK";
        }
        try
        {
            var saver = PlayerDataUtil.Default;
            if (saver is null)
            {
                return "ERR save system unavailable";
            }
            // A save already running is reported as BUSY and nothing is queued; the caller must
            // retry.
            if (saver.IsSaveInProgress())
            {
                return "BUSY";
            }
            foreach (var k in kinds)
            {
                // Map data triggers one repair pass before the request, however often MapData
                // appears in kinds.
                if (k == PlayerDataUtil.SaveFileKind.MapData)
                {
                    RepairMapEntries(profile);
                    break;
                }
            }
            // The game's save request takes an Il2Cpp array, so the managed kinds are copied
            // element by element.
            var args = new Il2CppStructArray<PlayerDataUtil.SaveFileKind>(kinds.Length);
            for (var i = 0; i < kinds.Length; i++)
            {
                args[i] = kinds[i];
            }
            // The request is handed to the game's saver; "OK" reports that it was requested.
            saver.RequestSaveFiles(profile, args);
            return "OK";
        }
        catch (Exception e)
        {
            Log?.LogError($"save failed: {e}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
    }

    /// <summary>
    /// Adds the character's own empty progression entry when it is missing, so the
    /// save writer finds one.
    /// </summary>
    static void EnsureCharacterProgress(PlayerProfile profile, CharactersType character, string id)
    {
        try
        {
            // Matched by CharacterIdString ignoring case; an existing entry leaves the profile
            // unchanged.
            foreach (var p in profile.CharacterProgression.Progress)
            {
                if (p is not null && string.Equals(p.CharacterIdString, id, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            // New entries start at prestige level 1 with zero prestige.
            var entry = new PlayerProfileCharacterProgressionData
            {
                CharacterId = id,
                CharacterPrestigeLevel = 1,
                CharacterPrestige = 0f
            };
            profile.CharacterProgression.AddProgress(entry);
            Log?.LogInfo($"added progression entry for {id}");
        }
        catch (Exception e)
        {
            Log?.LogWarning($"could not add progression entry for {id}: {e.Message}");
        }
    }

    /// <summary>Adds currency, returning which field was touched.</summary>
    static bool TryAddCurrency(PlayerProfileCurrencies currencies, string name, int amount, out string field)
    {
        field = null;
        // Example: "Vile Soulstones" becomes "vilesoulstones", then "vile"; null, "" and
        // "soulstones" alone all end up empty and select minor.
        var key = (name ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
        if (key.EndsWith("soulstones"))
        {
            key = key.Substring(0, key.Length - "soulstones".Length);
        }
        switch (key)
        {
            case "minor" or "":
                // The amount is added as given, so the caller's sign and size apply directly.
                currencies.MinorSoulstones += amount;
                field = "MinorSoulstones";
                return true;
            case "corrupted":
                currencies.CorruptedSoulstones += amount;
                field = "CorruptedSoulstones";
                return true;
            case "vile":
                currencies.VileSoulstones += amount;
                field = "VileSoulstones";
                return true;
            case "wicked":
                currencies.WickedSoulstones += amount;
                field = "WickedSoulstones";
                return true;
            case "hateful":
                currencies.HatefulSoulstones += amount;
                field = "HatefulSoulstones";
                return true;
            case "rogue":
                currencies.RogueSoulstones += amount;
                field = "RogueSoulstones";
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Unlike TryAddCurrency, only lowercases the key; anything other than the six plain names
    /// reads as 0.
    /// </summary>
    static int ReadCurrency(PlayerProfileCurrencies currencies, string key)
    {
        switch ((key ?? "").ToLowerInvariant())
        {
            case "minor":
                return currencies.MinorSoulstones;
            case "corrupted":
                return currencies.CorruptedSoulstones;
            case "vile":
                return currencies.VileSoulstones;
            case "wicked":
                return currencies.WickedSoulstones;
            case "hateful":
                return currencies.HatefulSoulstones;
            case "rogue":
                return currencies.RogueSoulstones;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Maps a plain key to the field name shown in replies; unknown keys come back unchanged, null
    /// as "".
    /// </summary>
    static string CurrencyFieldName(string key)
    {
        switch ((key ?? "").ToLowerInvariant())
        {
            case "minor":
                return "MinorSoulstones";
            case "corrupted":
                return "CorruptedSoulstones";
            case "vile":
                return "VileSoulstones";
            case "wicked":
                return "WickedSoulstones";
            case "hateful":
                return "HatefulSoulstones";
            case "rogue":
                return "RogueSoulstones";
            default:
                return key ?? "";
        }
    }

    /// <summary>Every rune id owned in the active profile.</summary>
    public static List<string> OwnedRunes()
    {
        // Returns an empty list rather than null without an allowed profile.
        if (!TryGetProfile(out var profile, out _))
        {
            return new List<string>();
        }
        return RuneNodes.Owned(profile);
    }

    /// <summary>
    /// False for null or empty ids and when no allowed profile is active; the match ignores case.
    /// </summary>
    public static bool ProfileHasCharacter(string id)
    {
        if (string.IsNullOrEmpty(id) || !TryGetProfile(out var profile, out _))
        {
            return false;
        }
        return HasCharacter(profile, id);
    }

    /// <summary>Whether the active profile already records that map.</summary>
    public static bool ProfileHasMap(string id)
    {
        if (string.IsNullOrEmpty(id) || !TryGetProfile(out var profile, out _))
        {
            return false;
        }
        return HasMap(profile, id);
    }

    /// <summary>
    /// Linear, case-insensitive scan of the map entries; a read failure is logged and treated as
    /// absent.
    /// </summary>
    static bool HasMap(PlayerProfile profile, string mapId)
    {
        try
        {
            foreach (var m in profile.MapProgression.MapProgression)
            {
                if (m is not null && string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"map lookup: {e.Message}");
        }
        return false;
    }

    /// <summary>
    /// Adds a map progression entry with all its collections created, so nothing reading
    /// it later finds a null list.
    /// </summary>
    static void AddMapEntry(PlayerProfile profile, string mapId)
    {
        // No duplicate check here, so callers test HasMap first.
        var entry = new PlayerProfileMapProgressionData
        {
            MapId = mapId,
            NormalModeCompleteness = 0f,
            AffixesDisabled = false,
            SelectedAffixes = new Il2CppSystem.Collections.Generic.List<string>(),
            CompletedAffixes = new Il2CppSystem.Collections.Generic.List<string>(),
            AffixTierProgression = new Il2CppSystem.Collections.Generic.List<PlayerProfileAffixTierProgressionData>()
        };
        // Appended to the live profile list; nothing is saved until a caller asks.
        profile.MapProgression.MapProgression.Add(entry);
    }

    /// <summary>
    /// Replaces map progression collections that are null. Called before the map data
    /// is saved.
    /// </summary>
    static void RepairMapEntries(PlayerProfile profile)
    {
        // Only null collections are replaced; existing lists and their contents are kept.
        try
        {
            foreach (var m in profile.MapProgression.MapProgression)
            {
                if (m is null)
                {
                    continue;
                }
                if (m.SelectedAffixes is null)
                {
                    m.SelectedAffixes = new Il2CppSystem.Collections.Generic.List<string>();
                }
                if (m.CompletedAffixes is null)
                {
                    m.CompletedAffixes = new Il2CppSystem.Collections.Generic.List<string>();
                }
                if (m.AffixTierProgression is null)
                {
                    m.AffixTierProgression = new Il2CppSystem.Collections.Generic.List<PlayerProfileAffixTierProgressionData>();
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"map entry repair: {e.Message}");
        }
    }

    /// <summary>
    /// Gives one random character percent% of the prestige its next level requires,
    /// levelling it up when the bar overflows (capped at level 150). Returns an
    /// "OK ..." line, or null with the reason in <paramref name="detail"/>.
    /// </summary>
    static string GrantCharacterXp(PlayerProfile profile, double percent, out string detail)
    {
        // detail starts as "none" and is replaced with the reason on each failing path.
        detail = "none";
        var candidates = new List<PlayerProfileCharacterProgressionData>();
        try
        {
            foreach (var c in profile.CharacterProgression.Progress)
            {
                // Entries with no CharacterId are skipped, so they can never be picked.
                if (c is not null && !string.IsNullOrEmpty(c.CharacterId))
                {
                    candidates.Add(c);
                }
            }
        }
        catch (Exception e)
        {
            detail = $"could not read character progression: {e.Message}";
            return null;
        }
        if (candidates.Count == 0)
        {
            detail = "no character progression entries";
            return null;
        }
        // Random.Range with int bounds excludes the upper bound, so every candidate index has the
        // same chance.
        var target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        var level = target.CharacterPrestigeLevel;
        float requirement;
        try
        {
            // The requirement is that of the next level; e.g. a level 4 character uses level 5's
            // requirement.
            requirement = Global.PrestigeConfig.GetRequirementForLevel(level + 1);
        }
        catch (Exception e)
        {
            detail = $"prestige table unreadable: {e.Message}";
            return null;
        }
        // Example: requirement 1200 at 10 percent gives 120; results are kept within 1 to
        // 1,000,000.
        var grant = (int)Math.Round(requirement * percent / 100.0, MidpointRounding.AwayFromZero);
        if (grant < 1)
        {
            grant = 1;
        }
        if (grant > 1_000_000)
        {
            grant = 1_000_000;
        }
        var before = target.CharacterPrestige;
        try
        {
            // Prestige accumulates on top of whatever the bar already holds.
            target.CharacterPrestige = before + grant;
            // A zero or negative requirement skips the level check and only adds prestige.
            if (requirement > 0f)
            {
                // The new level is floor(prestige / requirement) + 1, capped at 150 and only ever
                // raised. Example: prestige 2500 with requirement 1200 gives floor(2.08) + 1 = 3,
                // so a level 2 character becomes level 3; prestige is not reduced on level up.
                var overflow = (int)Math.Floor(target.CharacterPrestige / requirement) + 1;
                if (overflow > 150)
                {
                    overflow = 150;
                }
                if (overflow > target.CharacterPrestigeLevel)
                {
                    target.CharacterPrestigeLevel = overflow;
                }
            }
            // Only character progression is saved here; achievements are saved by
            // SyncPrestigeAchievements.
            Save(PlayerDataUtil.SaveFileKind.CharactersProgression);
        }
        catch (Exception e)
        {
            detail = $"write failed: {e.Message}";
            return null;
        }
        // Runs after the write so the achievement checks see the new level.
        SyncPrestigeAchievements(profile);
        Log?.LogInfo($"character xp: {target.CharacterId} level {level} -> {target.CharacterPrestigeLevel}, " +
                     $"prestige {before} -> {target.CharacterPrestige} (+{grant}, table says {requirement:0.#} per level)");
        return $"OK granted {grant} prestige to {target.CharacterId} " +
               $"(level {level} -> {target.CharacterPrestigeLevel}, prestige {before} -> {target.CharacterPrestige})";
    }

    /// <summary>Runs the game's prestige level achievement checks for every character.</summary>
    static void SyncPrestigeAchievements(PlayerProfile profile)
    {
        try
        {
            var coll = Global.AchievementCollection;
            if (coll == null)
            {
                return;
            }
            foreach (var c in profile.CharacterProgression.Progress)
            {
                if (c is null)
                {
                    continue;
                }
                // Every character is checked, not only the one just levelled.
                coll.UpdatePrestigeLevelWithCharacterAchievements(
                    c.CharacterIdAsEnum, c.CharacterPrestigeLevel,
                    profile.AchievementProgression, profile.TrackableUnlocks);
            }
            coll.UpdateReachPrestigeLevelWithMultipleCharactersAchievements(
                profile.UnlockedCharacters, profile.CharacterProgression,
                profile.AchievementProgression, profile.TrackableUnlocks);
            // Saves achievements and settings, apart from the character progression save
            // GrantCharacterXp makes.
            Save(PlayerDataUtil.SaveFileKind.AchievementsProgression,
                 PlayerDataUtil.SaveFileKind.SettingsProgression);
        }
        catch (Exception e)
        {
            Log?.LogWarning($"prestige achievement sync failed: {e.Message}");
        }
    }

    /// <summary>Dump of character prestige levels and the first requirement levels, URL-escaped JSON.</summary>
    public static string PrestigeDump()
    {
        if (!TryGetProfile(out var profile, out var err))
        {
            return $"ERR {err}";
        }
        var j = new Json();
        j.StartObject();
        j.Name("characters").StartArray();
        try
        {
            foreach (var c in profile.CharacterProgression.Progress)
            {
                if (c is null)
                {
                    continue;
                }
                j.StartObject();
                // Uses the raw CharacterId, unlike the snapshot which prefers CharacterIdString.
                j.Name("id").Value(c.CharacterId ?? "");
                j.Name("level").Value(c.CharacterPrestigeLevel);
                j.Name("prestige").Value(c.CharacterPrestige);
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"prestige dump: {e.Message}");
        }
        j.EndArray();
        j.Name("requirements").StartArray();
        try
        {
            // Only the requirements of levels 1 to 6 are listed.
            for (var i = 1; i <= 6; i++)
            {
                j.StartObject();
                j.Name("level").Value(i);
                j.Name("requirement").Value(Global.PrestigeConfig.GetRequirementForLevel(i));
                j.EndObject();
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"prestige table: {e.Message}");
        }
        j.EndArray();
        j.EndObject();
        // The JSON is URL escaped so the text after "OK " carries no spaces or quotes.
        return "OK " + Uri.EscapeDataString(j.ToString());
    }

    /// <summary>
    /// Picks one soulstone kind or inventory item the player holds and adds percent% of
    /// the held amount (at least 1). With nothing held, 25 minor soulstones are given.
    /// Returns an "OK ..." line to log.
    /// </summary>
    static string ResourceShare(PlayerProfile profile, double percent)
    {
        // The four lists are parallel: index i in each describes the same holding. Currency
        // entries carry their key and ItemId.Nothing, inventory entries a null key and their item
        // id.
        var choices = new List<string>();
        var fields = new List<string>();
        var itemIds = new List<Il2CppSystems.Items.ItemId>();
        var amounts = new List<int>();
        try
        {
            foreach (var key in new[] { "minor", "corrupted", "vile", "wicked", "hateful", "rogue" })
            {
                // Only soulstone kinds with a positive stock become choices.
                var stock = ReadCurrency(profile.Currencies, key);
                if (stock > 0)
                {
                    choices.Add(CurrencyFieldName(key));
                    fields.Add(key);
                    itemIds.Add(Il2CppSystems.Items.ItemId.Nothing);
                    amounts.Add(stock);
                }
            }
            foreach (var e in profile.Inventory.Items)
            {
                // Items count only with a positive quantity and an id from 1 to 540.
                if (e is not null && e.Quantity > 0 && (int)e.ItemId >= 1 && (int)e.ItemId <= 540)
                {
                    choices.Add(e.ItemId.ToString());
                    fields.Add(null);
                    itemIds.Add(e.ItemId);
                    amounts.Add(e.Quantity);
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogError($"resource share failed while reading holdings: {e.Message}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
        // Empty holdings pay a fixed 25 minor soulstones regardless of percent.
        if (choices.Count == 0)
        {
            // Nothing held: a small minor soulstone floor rather than nothing at all.
            TryAddCurrency(profile.Currencies, "minor", 25, out var field);
            Save(PlayerDataUtil.SaveFileKind.CurrencyCoreProfileData);
            Log?.LogInfo($"resource cache found nothing to scale from - gave 25 {field}");
            return $"OK no holdings yet, granted 25 {field}";
        }
        // Every holding has the same chance, whatever its size.
        var pick = UnityEngine.Random.Range(0, choices.Count);
        var holding = amounts[pick];
        // Example: 37 corrupted at 10 percent gives 3.7, rounded to 4; 4 held at 10 percent gives
        // 0.4, raised to 1.
        var amount = (int)Math.Round(holding * percent / 100.0, MidpointRounding.AwayFromZero);
        if (amount < 1)
        {
            amount = 1;
        }
        try
        {
            // A non-null key marks a currency choice, paid through TryAddCurrency.
            if (fields[pick] != null)
            {
                TryAddCurrency(profile.Currencies, fields[pick], amount, out _);
                Save(PlayerDataUtil.SaveFileKind.CurrencyCoreProfileData);
            }
            else
            {
                // Add onto an existing entry when there is one, else a fresh one.
                var existing = profile.Inventory.TryGetItemById(itemIds[pick]);
                // TryGetItemById returns the existing entry or null.
                if (existing is not null)
                {
                    existing.Quantity += amount;
                    Save(PlayerDataUtil.SaveFileKind.ItemInventory);
                }
                else
                {
                    // A new inventory entry carries only the id and quantity.
                    var grant = new Il2CppSystems.Items.InventoryItemData();
                    grant.ItemId = itemIds[pick];
                    grant.Quantity = amount;
                    profile.Inventory.Items.Add(grant);
                    Save(PlayerDataUtil.SaveFileKind.ItemInventory);
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogError($"resource share failed while granting: {e.Message}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
        // The reply names the chosen holding by field name or item id text.
        Log?.LogInfo($"resource cache: +{amount} {choices[pick]} ({percent:0.#}% of {holding})");
        return $"OK granted {amount} {choices[pick]} ({percent:0.#}% of {holding})";
    }

    /// <summary>
    /// Adds materials to the inventory. id is an ItemId name such as CommonSilver, or
    /// null/empty/"all" for every item whose type is a material.
    /// </summary>
    public static string AddMaterials(string id, int amount)
    {
        if (!TryGetProfile(out var profile, out var err))
        {
            return $"ERR {err}";
        }
        // Zero and negative amounts are rejected before anything is read.
        if (amount <= 0)
        {
            return $"ERR bad amount '{amount}'";
        }
        try
        {
            var targets = new List<Il2CppSystems.Items.ItemId>();
            // Blank, null or "all" in any case selects every item whose type is Materials.
            if (string.IsNullOrWhiteSpace(id) || string.Equals(id.Trim(), "all", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var def in Global.ItemCollection.Items)
                {
                    if (def is not null && def.ItemType == Il2CppSystems.Items.ItemType.Materials)
                    {
                        targets.Add(def.ItemId);
                    }
                }
            }
            else
            {
                // Item ids parse ignoring case; Nothing is rejected like an unknown name.
                if (!Enum.TryParse<Il2CppSystems.Items.ItemId>(id.Trim(), true, out var parsed)
                    || parsed == Il2CppSystems.Items.ItemId.Nothing)
                {
                    return $"ERR unknown material '{id}' - e.g. CommonSilver, UncommonSapphire, RareMithril";
                }
                targets.Add(parsed);
            }
            if (targets.Count == 0)
            {
                return "ERR no materials found to add";
            }
            var added = 0;
            foreach (var target in targets)
            {
                // Adds to an existing stack, else creates one, so each target counts once in
                // added.
                var existing = profile.Inventory.TryGetItemById(target);
                if (existing is not null)
                {
                    existing.Quantity += amount;
                    added++;
                }
                else
                {
                    var entry = new Il2CppSystems.Items.InventoryItemData();
                    entry.ItemId = target;
                    entry.Quantity = amount;
                    profile.Inventory.Items.Add(entry);
                    added++;
                }
            }
            Log?.LogInfo($"added {amount} of {added} material(s) ({(string.IsNullOrWhiteSpace(id) ? "all" : id)})");
            // One inventory save follows after all targets are updated.
            Save(PlayerDataUtil.SaveFileKind.ItemInventory);
            return $"OK added {amount} to {added} material(s)";
        }
        catch (Exception e)
        {
            Log?.LogError($"adding materials failed: {e}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
    }

    /// <summary>
    /// Removes map progression entries: one map by id, or all of them for null, empty or "all".
    /// </summary>
    public static string ResetMaps(string which)
    {
        if (!TryGetProfile(out var profile, out var err))
        {
            return $"ERR {err}";
        }
        // Null, empty or "all" (any case, trimmed) wipe every entry; otherwise ids are matched
        // after trimming, ignoring case.
        var wipeAll = string.IsNullOrEmpty(which) || string.Equals(which.Trim(), "all", StringComparison.OrdinalIgnoreCase);
        var removed = 0;
        var names = new List<string>();
        Il2CppSystem.Collections.Generic.List<PlayerProfileMapProgressionData> coll;
        try
        {
            coll = profile.MapProgression.MapProgression;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (var i = coll.Count - 1; i >= 0; i--)
            {
                var entry = coll[i];
                if (entry is null)
                {
                    // Null entries are dropped as well.
                    coll.RemoveAt(i);
                    continue;
                }
                // which is only trimmed when not wiping all, so null never reaches Trim here.
                if (wipeAll || string.Equals(entry.MapId, which.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(entry.MapId ?? "?");
                    coll.RemoveAt(i);
                    removed++;
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogError($"resetting maps failed: {e}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
        // Null entries removed above are not counted, so a list holding only nulls returns here
        // without a save.
        if (removed == 0)
        {
            return "OK nothing to remove";
        }
        Save(PlayerDataUtil.SaveFileKind.MapData);
        Log?.LogInfo($"removed {removed} map progression entr{(removed == 1 ? "y" : "ies")}: {string.Join(", ", names)}");
        return $"OK removed {removed} map(s): {string.Join(", ", names)}";
    }

    /// <summary>
    /// Sets normal mode completeness to 1 on one map or, for null, empty or "all", on every map
    /// entry; only maps already in the profile are affected, and map data is saved only when
    /// something changed.
    /// </summary>
    public static string CompleteMaps(string which)
    {
        if (!TryGetProfile(out var profile, out var err))
        {
            return $"ERR {err}";
        }
        var allMaps = string.IsNullOrEmpty(which) || string.Equals(which.Trim(), "all", StringComparison.OrdinalIgnoreCase);
        var changed = 0;
        try
        {
            foreach (var entry in profile.MapProgression.MapProgression)
            {
                if (entry is null)
                {
                    continue;
                }
                if (!allMaps && !string.Equals(entry.MapId, which.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Only normal mode completeness is set; curse tiers are left alone.
                if (!(entry.NormalModeCompleteness >= 1f))
                {
                    // The negated test above also catches NaN, which compares false with
                    // everything.
                    entry.NormalModeCompleteness = 1f;
                    ++changed;
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogError($"completing maps failed: {e}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
        if (changed == 0)
        {
            return "OK nothing to complete";
        }
        Save(PlayerDataUtil.SaveFileKind.MapData);
        // A null argument is logged as "all".
        Log?.LogInfo($"set {changed} map(s) to 100% completeness ({(which ?? "all")})");
        return $"OK set {changed} map(s) to 100% completeness";
    }

    /// <summary>Unlocks maps for this seed. Maps are locations, not items.</summary>
    public static string UnlockMaps(IEnumerable<string> mapIds)
    {
        if (!TryGetProfile(out var profile, out var err))
        {
            return $"ERR {err}";
        }
        var added = 0;
        try
        {
            // Null or empty ids and maps already present are skipped, so repeat calls add nothing.
            foreach (var id in mapIds)
            {
                if (!string.IsNullOrEmpty(id) && !HasMap(profile, id))
                {
                    AddMapEntry(profile, id);
                    added++;
                }
            }
            if (added > 0)
            {
                Log?.LogInfo($"unlocked {added} map(s) for this seed (maps are not items)");
                // One save covers every map added in this call.
                Save(PlayerDataUtil.SaveFileKind.MapData);
            }
        }
        catch (Exception e)
        {
            Log?.LogError($"unlocking maps failed: {e}");
            return $"ERR {e.GetType().Name}: {e.Message}";
        }
        return added > 0 ? $"OK unlocked {added} map(s)" : "OK maps already unlocked";
    }

    /// <summary>
    /// Periodic re-application of the curse tier gate, at most every three seconds and
    /// only outside a run: progress on tiers above the granted tier plus one is cleared.
    /// </summary>
    public static void TickTierGuard()
    {
        // _nextTierSweep starts at 0, so the first call always sweeps.
        if (_nextTierSweep > 0f && Time.unscaledTime < _nextTierSweep)
        {
            return;
        }
        // The next sweep time is set before the early returns, so skipped calls also wait three
        // seconds.
        _nextTierSweep = Time.unscaledTime + 3f;
        // A missing config entry reads as 0, which turns the guard off.
        var target = Plugin.GrantedCurseTier?.Value ?? 0;
        if (target <= 0)
        {
            return;
        }
        // Example: granted tier 3 gives wipeFrom 4, so tier 4 progress stays and tiers 5 and up
        // are reset to 0.
        var wipeFrom = target + 1;

        // Not while a player is in a run.
        if (PlayerRefs.TryGet(out _))
        {
            // A successful PlayerRefs.TryGet is treated as being in a run, so the guard waits
            // until it fails.
            return;
        }

        if (!TryGetProfile(out var profile, out _))
        {
            return;
        }

        try
        {
            var cleared = 0;
            foreach (var map in profile.MapProgression.MapProgression)
            {
                if (map is not null && map.AffixTierProgression is not null)
                {
                    foreach (var t in map.AffixTierProgression)
                    {
                        // !(x <= 0) treats positive and NaN progression as present; entries
                        // already at zero are not counted.
                        if (t is not null && (int)t.Tier > wipeFrom && !(t.Progression <= 0f))
                        {
                            t.Progression = 0f;
                            cleared++;
                        }
                    }
                }
            }
            if (cleared > 0)
            {
                Log?.LogInfo($"cleared {cleared} curse tier entr{(cleared == 1 ? "y" : "ies")} above tier {wipeFrom} (granted {target} + the one the badge row offers) - tiers only come from items");
                // Map data is saved only when something was cleared, which also runs
                // RepairMapEntries.
                Save(PlayerDataUtil.SaveFileKind.MapData);
            }
        }
        catch (Exception e)
        {
            Log?.LogError($"curse tier guard failed: {e.Message}");
        }
    }
    /// <summary>
    /// Guarantees this map counts as played at this tier. Returns true when a write was
    /// needed.
    /// </summary>
    static bool EnsureTier(PlayerProfileMapProgressionData map, AffixTier tier)
    {
        // A null list is created and stored on the map so the added tier persists.
        var list = map.AffixTierProgression;
        if (list is null)
        {
            list = new Il2CppSystem.Collections.Generic.List<PlayerProfileAffixTierProgressionData>();
            map.AffixTierProgression = list;
        }
        foreach (var e in list)
        {
            // The first entry with this tier is reused; progression below 1 is raised to 1.
            if (e is not null && e.Tier == tier)
            {
                if (e.Progression >= 1f)
                {
                    return false;
                }
                e.Progression = 1f;
                return true;
            }
        }
        // With no entry for the tier, a new one at full progression is appended.
        var data = new PlayerProfileAffixTierProgressionData();
        data.Tier = tier;
        data.Progression = 1f;
        list.Add(data);
        return true;
    }

    /// <summary>
    /// Returns the highest tier number whose progression is not below 1, or 0 when there is none or
    /// the map or list is null. Example: tiers 1 and 2 at 1.0 and tier 3 at 0.4 give 2.
    /// </summary>
    public static int HighestTier(PlayerProfileMapProgressionData map)
    {
        var highest = 0;
        if (map?.AffixTierProgression is null)
        {
            return 0;
        }
        foreach (var t in map.AffixTierProgression)
        {
            if (t is not null && !(t.Progression < 1f))
            {
                var n = (int)t.Tier;
                if (n > highest)
                {
                    highest = n;
                }
            }
        }
        return highest;
    }

    /// <summary>Finds a game mode in the game's own mode collection by its type name.</summary>
    static bool TryResolveMode(string name, out GameModeDefinition mode, out string modeName)
    {
        // Both outs are null on every false return.
        mode = null;
        modeName = null;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        try
        {
            foreach (var m in Global.GameModeCollection.Modes)
            {
                if (m is null)
                {
                    continue;
                }
                // The enum name is matched against the trimmed input ignoring case, and the enum's
                // own spelling is returned as modeName.
                var n = m.GameModeType.ToString();
                if (string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    mode = m;
                    modeName = n;
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogWarning($"game mode lookup: {e.Message}");
        }
        return false;
    }

    /// <summary>
    /// The first entry with a matching id decides; no entry or a read failure means not done.
    /// </summary>
    static bool AchievementDone(PlayerProfile profile, string achievementId)
    {
        try
        {
            foreach (var a in profile.AchievementProgression.Achievements)
            {
                if (a is not null && string.Equals(a.AchievementId, achievementId, StringComparison.OrdinalIgnoreCase))
                {
                    return a.UnlockDateAsTicks > 0 || a.Progression >= 0.999f;
                }
            }
        }
        catch (Exception e)
        {
            Log?.LogDebug($"achievement lookup: {e.Message}");
        }
        return false;
    }

    static bool HasSkillNode(PlayerProfile profile, int idHash)
    {
        try
        {
            // The out state must be above 0 for the node to count as owned; a missing item returns
            // false.
            return profile.SkillTree.TryGetSkillTreeItem(idHash, out var state, out _) && state > 0;
        }
        catch (Exception e)
        {
            Log?.LogDebug($"skill node lookup: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// No try here: a read failure propagates to the caller, which inside Grant lands in its catch.
    /// </summary>
    static bool HasCharacter(PlayerProfile profile, string id)
    {
        foreach (var c in profile.UnlockedCharacters.UnlockedCharacterIds)
        {
            if (string.Equals(c, id, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same case-insensitive scan as HasCharacter, over the unlocked weapon ids.
    /// </summary>
    static bool HasWeapon(PlayerProfile profile, string id)
    {
        foreach (var w in profile.UnlockedWeapons.UnlockedWeaponIds)
        {
            if (string.Equals(w, id, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive record of map ids passed to the map grant; within this class only that
    /// grant adds to it.
    /// </summary>
    public static readonly HashSet<string> GrantedMaps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Characters holding a crafting licence.</summary>
    public static readonly HashSet<string> LicensedCrafters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unscaled time at which TickTierGuard may next sweep; unscaled time is not affected by
    /// Time.timeScale, so slowing or pausing time does not stretch the interval.
    /// </summary>
    static float _nextTierSweep;
}
