// Stand-in for the game's session: boot (catalog, saves, screens), the save-slot choice, and a
// run from the fight button to victory or leaving.
using System.Collections.Generic;
using System.IO;
using ECM2.Characters;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MilkshakeDev.UnityUtilities.Util;
using UnityEngine;
using Kind = MilkshakeDev.UnityUtilities.Util.PlayerDataUtil.SaveFileKind;

public static class GameFlow
{
    private static readonly Dictionary<int, PlayerProfile> Profiles = new Dictionary<int, PlayerProfile>();

    /// <summary>Builds the catalog, reads the saves under dir/saves and lays out the screens.</summary>
    public static void Boot(string dir)
    {
        GameRun.End();
        Global.PlayerProfile = null;
        Profiles.Clear();
        Catalog.Build();
        PlayerDataUtil.Default = new PlayerDataUtil(Path.Combine(dir, "saves"));
        foreach (var pair in PlayerDataUtil.Default.LoadAll()) Profiles[pair.Key] = pair.Value;
        GameScreens.Build();
    }

    /// <summary>Makes the slot's profile the active one, creating and saving it on first use. True when created.</summary>
    public static bool SelectProfile(int slot)
    {
        Title();
        bool created = !Profiles.TryGetValue(slot, out PlayerProfile profile);
        if (created) Profiles[slot] = profile = PlayerProfile.Create(slot);
        Global.PlayerProfile = profile;
        if (created) Save(profile, Kind.PROFILE);
        return created;
    }

    /// <summary>Back to the save-slot screen: no run, no screen, no profile.</summary>
    public static void Title()
    {
        GameRun.End();
        GameScreens.Show("none");
        Global.PlayerProfile = null;
    }

    public static void Save(PlayerProfile profile, params Kind[] kinds)
    {
        var args = new Il2CppStructArray<Kind>(kinds.Length);
        for (int i = 0; i < kinds.Length; i++) args[i] = kinds[i];
        PlayerDataUtil.Default.RequestSaveFiles(profile, args);
    }
}

public static class GameRun
{
    public static PlayerCharacter Player;
    private static GameObject _hud;
    public static string MapId, WeaponId;
    public static CharactersType Character;
    public static int Curse;
    public static GameModes Mode;

    public static bool Active => Player != null;

    /// <summary>Creates the player (entity, health, stats) and the gameplay HUD with its pause panel.</summary>
    public static void Start(string mapId, CharactersType character, string weaponId, int curse, GameModes mode)
    {
        End();
        MapId = mapId;
        Character = character;
        WeaponId = weaponId;
        Curse = curse;
        Mode = mode;
        var go = new GameObject("Player");
        var entity = go.AddComponent<Entity>();
        entity._health = go.AddComponent<HealthComponent>();
        Player = go.AddComponent<PlayerCharacter>();
        Player.Entity = entity;
        _hud = new GameObject("GameplayUI");
        _hud.AddComponent<GameplayUIManager>().PausePanel = _hud.AddComponent<PausePanelManager>();
        GameScreens.Show("none");
    }

    /// <summary>Records the won match, completes the map and the curse tier played (while the player
    /// still stands), runs the match achievements, saves and ends the run.</summary>
    public static void Win(int endlessLevel)
    {
        PlayerProfile profile = Global.PlayerProfile;
        profile.GameStats.AllStatsPerMatch.Add(new MatchStats
        {
            MapId = MapId,
            CharacterIdString = Character.ToString(),
            WeaponId = WeaponId,
            AffixLevel = Curse,
            Result = MatchResult.Victory,
            GameMode = Mode,
            EndlessLevel = endlessLevel
        });
        PlayerProfileMapProgressionData map = profile.MapProgression.GetOrAdd(MapId);
        map.NormalModeCompleteness = 1f;
        AffixTier tier = Global.AffixCollection.GetTierForCurseLevel(Curse);
        if (tier > AffixTier.None)
        {
            PlayerProfileAffixTierProgressionData entry = null;
            foreach (PlayerProfileAffixTierProgressionData t in map.AffixTierProgression)
                if (t != null && t.Tier == tier) entry = t;
            if (entry == null) map.AffixTierProgression.Add(entry = new PlayerProfileAffixTierProgressionData { Tier = tier });
            entry.Progression = 1f;
        }
        // A Mastery win raises the character's ritual tier, a Crusade win its sigil tier, one step each.
        string who = Character.ToString();
        if (Mode == GameModes.Mastery)
        {
            PlayerProfileMasteryProgressData ritual = null;
            foreach (var r in profile.MasteryProgression.Progress) if (r.CharacterId == who) ritual = r;
            if (ritual == null) profile.MasteryProgression.Progress.Add(ritual = new PlayerProfileMasteryProgressData { CharacterId = who });
            ritual.CharacterMasteryDifficultyTier++;
            ritual.CharacterMasteryDynamicLevel = endlessLevel;
        }
        else if (Mode == GameModes.Crusade)
        {
            PlayerProfileCrusadeProgressData sigil = null;
            foreach (var c in profile.CrusadeProgression.Progress) if (c.CharacterId == who) sigil = c;
            if (sigil == null) profile.CrusadeProgression.Progress.Add(sigil = new PlayerProfileCrusadeProgressData { CharacterId = who });
            sigil.DifficultyTier++;
            sigil.DynamicLevel = endlessLevel;
        }
        Global.AchievementCollection.UpdateMatchResultAchievements(profile.GameStats, profile.AchievementProgression, profile.TrackableUnlocks);
        GameFlow.Save(profile, Kind.MapData, Kind.STATISTICS, Kind.AchievementsProgression);
        End();
    }

    /// <summary>Ends the run: the player and the HUD go at the end of the frame; time runs again.</summary>
    public static void End()
    {
        if (Player != null) Object.Destroy(Player.gameObject);
        if (_hud != null) Object.Destroy(_hud);
        Player = null;
        _hud = null;
        Time.timeScale = 1f;
    }
}
