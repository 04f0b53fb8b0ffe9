using System;
using System.Collections.Generic;

namespace SoulstoneAP;

/// <summary>
/// Endgame location checks: predicates over the save snapshot, read from slot_data["endgame"],
/// a list with one object per check:
///   {"id": 9001, "name": "Win Frozen Peak at curse 4", "map": "FrozenPeak", "curse": 4,
///    "weapon": "WeaponSeer-Staff", "character": "Seer", "mode": "Endless", "endless": 10}
///     a won match on that map at or above that curse level. weapon, character, mode (a GameModes
///     name) and endless (lowest endless level) are optional filters; no map matches any map.
///   {"id": 9010, "name": "Warden ritual tier 2", "ritual": 2, "character": "Warden"}
///   {"id": 9020, "name": "Brute sigil tier 1", "sigil": 1, "character": "Brute"}
///     a ritual (mastery) or sigil (crusade) tier at or above that value reached by the character.
/// id is required and positive. Maps, weapons and characters compare ignoring case.
/// </summary>
internal static class EndgameChecks
{
    public const string SlotDataKey = "endgame";

    private sealed class Check
    {
        public int Id;
        public string Name, Map, Weapon, Character;
        public int Curse, Endless, Ritual, Sigil;
        public int Mode = -1;
    }

    private static List<Check> _checks = new List<Check>();

    /// <summary>Synthetic won matches from INJECT, added to every snapshot until cleared.</summary>
    private static readonly List<MatchRecord> Injected = new List<MatchRecord>();

    public static int Count => _checks.Count;

    /// <summary>Replaces the set; a seed without the key, or with an unreadable one, leaves none.</summary>
    public static void Load(Dictionary<string, object> slotData)
    {
        _checks = new List<Check>();
        if (!slotData.TryGetValue(SlotDataKey, out var raw)) return;
        var read = Read(raw, out var error);
        if (read == null)
        {
            Plugin.Logger?.LogWarning("AP: endgame checks not loaded - " + error);
            return;
        }
        _checks = read;
    }

    public static string LoadJson(string spec)
    {
        object raw;
        try
        {
            raw = JsonParser.Parse(spec);
        }
        catch (Exception e)
        {
            return "ERR bad JSON: " + e.Message;
        }
        var read = Read(raw, out var error);
        if (read == null) return "ERR " + error;
        _checks = read;
        return $"OK loaded {read.Count} endgame check(s)";
    }

    /// <summary>The whole list or null with the reason: one bad entry rejects the set.</summary>
    private static List<Check> Read(object raw, out string error)
    {
        error = null;
        var list = JsonParser.AsArray(raw);
        if (list == null)
        {
            error = "expected a list of checks";
            return null;
        }
        var result = new List<Check>();
        foreach (var item in list)
        {
            var e = JsonParser.AsObject(item);
            var id = JsonParser.GetInt(e, "id", 0);
            if (id <= 0)
            {
                error = $"entry {result.Count} has no id";
                return null;
            }
            var c = new Check
            {
                Id = id,
                Name = JsonParser.GetString(e, "name", ""),
                Map = JsonParser.GetString(e, "map", ""),
                Weapon = JsonParser.GetString(e, "weapon", ""),
                Character = JsonParser.GetString(e, "character", ""),
                Curse = JsonParser.GetInt(e, "curse", 0),
                Endless = JsonParser.GetInt(e, "endless", 0),
                Ritual = JsonParser.GetInt(e, "ritual", 0),
                Sigil = JsonParser.GetInt(e, "sigil", 0)
            };
            var mode = JsonParser.GetString(e, "mode", "");
            if (mode.Length > 0)
            {
                if (!Enum.TryParse<GameModes>(mode, true, out var m))
                {
                    error = $"check {id} has unknown mode '{mode}'";
                    return null;
                }
                c.Mode = (int)m;
            }
            result.Add(c);
        }
        return result;
    }

    /// <summary>An empty filter matches anything.</summary>
    private static bool Same(string wanted, string actual)
        => string.IsNullOrEmpty(wanted) || string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase);

    private static bool Verifies(Check c, MatchRecord m)
        => c.Ritual <= 0 && c.Sigil <= 0 && m.Victory && Same(c.Map, m.MapId) && m.CurseLevel >= c.Curse
           && Same(c.Weapon, m.WeaponId) && Same(c.Character, m.CharacterId)
           && (c.Mode < 0 || m.GameMode == c.Mode) && m.EndlessLevel >= c.Endless;

    private static bool Holds(Check c, GameSnapshot snap)
    {
        if (c.Ritual > 0) return snap.Rituals.Exists(t => Same(c.Character, t.CharacterId) && t.Tier >= c.Ritual);
        if (c.Sigil > 0) return snap.Sigils.Exists(t => Same(c.Character, t.CharacterId) && t.Tier >= c.Sigil);
        return snap.Matches.Exists(m => Verifies(c, m));
    }

    /// <summary>Ids of the checks the snapshot satisfies; none for a null snapshot.</summary>
    public static List<int> Evaluate(GameSnapshot snap)
    {
        var ids = new List<int>();
        if (snap == null) return ids;
        foreach (var c in _checks)
            if (Holds(c, snap)) ids.Add(c.Id);
        return ids;
    }

    public static void AppendInjected(GameSnapshot snap) => snap.Matches.AddRange(Injected);

    public static string Inject(GameSnapshot snap, string map, int curse, string weapon, string character)
    {
        var m = Win(map, curse, weapon, character);
        Injected.Add(m);
        Plugin.Logger?.LogInfo($"AP: injected a win on {m.MapId} at curse {curse}");
        return Answer(snap, m);
    }

    public static string ClearInjected()
    {
        var n = Injected.Count;
        Injected.Clear();
        return $"OK cleared {n} injected match(es)";
    }

    public static string Simulate(GameSnapshot snap, string map, int curse, string weapon)
        => Answer(snap, Win(map, curse, weapon, null));

    private static MatchRecord Win(string map, int curse, string weapon, string character) => new MatchRecord
    {
        MapId = map ?? "",
        CurseLevel = curse,
        WeaponId = weapon ?? "",
        // Without a character, the weapon's own character plays it.
        CharacterId = character ?? GameState.CharacterOfWeapon(weapon) ?? "",
        Victory = true,
        GameMode = (int)GameModes.Normal
    };

    /// <summary>
    /// {"profile":true,"verifies":[ids the match satisfies],"new":[those the snapshot does not
    /// already hold]}.
    /// </summary>
    private static string Answer(GameSnapshot snap, MatchRecord m)
    {
        var held = Evaluate(snap);
        var fresh = new List<int>();
        var j = new Json().StartObject().Name("profile").Value(snap != null);
        j.Name("verifies").StartArray();
        foreach (var c in _checks)
        {
            if (!Verifies(c, m)) continue;
            j.Value(c.Id);
            if (!held.Contains(c.Id)) fresh.Add(c.Id);
        }
        j.EndArray().Name("new").StartArray();
        foreach (var id in fresh) j.Value(id);
        return j.EndArray().EndObject().ToString();
    }

    /// <summary>The newest count matches, newest first, each with the ids it verifies.</summary>
    public static string MatchDump(GameSnapshot snap, int count)
    {
        var j = new Json().StartObject().Name("profile").Value(snap != null);
        var matches = snap?.Matches ?? new List<MatchRecord>();
        j.Name("total").Value(matches.Count);
        j.Name("matches").StartArray();
        for (var i = matches.Count - 1; i >= 0 && i >= matches.Count - count; i--)
        {
            var m = matches[i];
            j.StartObject();
            j.Name("map").Value(m.MapId);
            j.Name("character").Value(m.CharacterId);
            j.Name("weapon").Value(m.WeaponId);
            j.Name("curse").Value(m.CurseLevel);
            j.Name("victory").Value(m.Victory);
            j.Name("mode").Value(((GameModes)m.GameMode).ToString());
            j.Name("endless").Value(m.EndlessLevel);
            j.Name("verifies").StartArray();
            foreach (var c in _checks)
                if (Verifies(c, m)) j.Value(c.Id);
            j.EndArray().EndObject();
        }
        return j.EndArray().EndObject().ToString();
    }

    /// <summary>Every check with whether the snapshot satisfies it.</summary>
    public static string Diagnose(GameSnapshot snap)
    {
        var j = new Json().StartObject().Name("profile").Value(snap != null);
        j.Name("checks").StartArray();
        foreach (var c in _checks)
        {
            j.StartObject();
            j.Name("id").Value(c.Id);
            j.Name("name").Value(c.Name);
            j.Name("holds").Value(snap != null && Holds(c, snap));
            j.EndObject();
        }
        return j.EndArray().EndObject().ToString();
    }
}
