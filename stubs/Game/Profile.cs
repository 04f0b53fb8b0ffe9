// Stand-in for the game's save profile (PlayerProfile and its parts) and its save writer
// PlayerDataUtil, which keeps one JSON file per save slot in the save folder.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using Il2CppSystems.Items;

public class PlayerProfile
{
    public int Index;
    public PlayerProfileMetadata Metadata = new PlayerProfileMetadata();
    public PlayerProfileUnlockedCharacters UnlockedCharacters = new PlayerProfileUnlockedCharacters();
    public PlayerProfileUnlockedWeapons UnlockedWeapons = new PlayerProfileUnlockedWeapons();
    public PlayerProfileWeaponsLevel WeaponsLevel = new PlayerProfileWeaponsLevel();
    public PlayerProfileMapProgression MapProgression = new PlayerProfileMapProgression();
    public PlayerProfileAchievementProgression AchievementProgression = new PlayerProfileAchievementProgression();
    public PlayerProfileTrackableUnlocks TrackableUnlocks = new PlayerProfileTrackableUnlocks();
    public PlayerProfileGameStats GameStats = new PlayerProfileGameStats();
    public PlayerProfileCharacterProgression CharacterProgression = new PlayerProfileCharacterProgression();
    public PlayerProfileMasteryProgression MasteryProgression = new PlayerProfileMasteryProgression();
    public PlayerProfileCrusadeProgression CrusadeProgression = new PlayerProfileCrusadeProgression();
    public PlayerProfileSkillTree SkillTree = new PlayerProfileSkillTree();
    public List<CharactersType> CompletedCharacterSkillTrees = new List<CharactersType>();
    public PlayerProfileCurrencies Currencies = new PlayerProfileCurrencies();
    public PlayerProfileInventory Inventory = new PlayerProfileInventory();

    /// <summary>A fresh slot: the auto-unlocked characters and weapons (weapons at level 1).</summary>
    public static PlayerProfile Create(int index)
    {
        var profile = new PlayerProfile { Index = index };
        profile.Metadata.ProfileName = "Slot " + index;
        foreach (CharacterDefinition c in Global.CharacterCollection.Characters)
            if (c.AutoUnlock)
            {
                profile.UnlockedCharacters.UnlockedCharacterIdsEnums.Add(c.CharacterId);
                profile.CharacterProgression.AddProgress(new PlayerProfileCharacterProgressionData { CharacterId = c.CharacterId.ToString(), CharacterPrestigeLevel = 1 });
            }
        foreach (CharacterWeapons per in Global.WeaponCollection.WeaponsPerCharacter)
            foreach (WeaponDefinition w in per.Definitions)
                if (w.AutoUnlock)
                {
                    profile.UnlockedWeapons.UnlockedWeaponIds.Add(w.WeaponId);
                    profile.WeaponsLevel.Levels.Add(new PlayerProfileWeaponLevel { WeaponId = w.WeaponId, Level = 1 });
                }
        return profile;
    }

    /// <summary>Unlocks a character and, once it is owned, gives it its progression entry.</summary>
    public void UnlockCharacter(CharactersType character)
    {
        UnlockedCharacters.AddUnlockedCharacter(character);
        if (!UnlockedCharacters.UnlockedCharacterIdsEnums.Contains(character)) return;
        foreach (PlayerProfileCharacterProgressionData p in CharacterProgression.Progress)
            if (p.CharacterIdAsEnum == character) return;
        CharacterProgression.AddProgress(new PlayerProfileCharacterProgressionData { CharacterId = character.ToString(), CharacterPrestigeLevel = 1 });
    }
}

public class PlayerProfileMetadata
{
    public string ProfileName;
}

public class PlayerProfileUnlockedCharacters
{
    public List<CharactersType> UnlockedCharacterIdsEnums = new List<CharactersType>();

    [JsonIgnore]
    public System.Collections.Generic.List<string> UnlockedCharacterIds
    {
        get
        {
            var ids = new System.Collections.Generic.List<string>();
            foreach (CharactersType c in UnlockedCharacterIdsEnums) ids.Add(c.ToString());
            return ids;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddUnlockedCharacter(CharactersType characterId)
    {
        if (!UnlockedCharacterIdsEnums.Contains(characterId)) UnlockedCharacterIdsEnums.Add(characterId);
    }
}

public class PlayerProfileUnlockedWeapons
{
    public List<string> UnlockedWeaponIds = new List<string>();
}

public class PlayerProfileWeaponLevel
{
    public string WeaponId;
    public int Level;
}

public class PlayerProfileWeaponsLevel
{
    public List<PlayerProfileWeaponLevel> Levels = new List<PlayerProfileWeaponLevel>();

    /// <summary>0 for a weapon never crafted.</summary>
    public int GetWeaponLevelByWeaponId(string weaponId)
    {
        foreach (PlayerProfileWeaponLevel w in Levels)
            if (string.Equals(w.WeaponId, weaponId, StringComparison.OrdinalIgnoreCase)) return w.Level;
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradeWeaponLevel(string weaponId)
    {
        foreach (PlayerProfileWeaponLevel w in Levels)
            if (string.Equals(w.WeaponId, weaponId, StringComparison.OrdinalIgnoreCase))
            {
                w.Level++;
                return;
            }
        Levels.Add(new PlayerProfileWeaponLevel { WeaponId = weaponId, Level = 1 });
    }
}

public class PlayerProfileAffixTierProgressionData
{
    private float _progression;
    public AffixTier Tier;

    public float Progression
    {
        get => _progression;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _progression = value;
    }
}

public class PlayerProfileMapProgressionData
{
    public string MapId;
    public float NormalModeCompleteness;
    public bool AffixesDisabled;
    public List<string> SelectedAffixes = new List<string>();
    public List<string> CompletedAffixes = new List<string>();
    public List<PlayerProfileAffixTierProgressionData> AffixTierProgression = new List<PlayerProfileAffixTierProgressionData>();

    public float TierProgress(AffixTier tier)
    {
        foreach (PlayerProfileAffixTierProgressionData t in AffixTierProgression)
            if (t != null && t.Tier == tier) return t.Progression;
        return 0f;
    }
}

public class PlayerProfileMapProgression
{
    public List<PlayerProfileMapProgressionData> MapProgression = new List<PlayerProfileMapProgressionData>();

    public PlayerProfileMapProgressionData Find(string mapId)
    {
        foreach (PlayerProfileMapProgressionData m in MapProgression)
            if (m != null && string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    public PlayerProfileMapProgressionData GetOrAdd(string mapId)
    {
        if (Find(mapId) is PlayerProfileMapProgressionData found) return found;
        var entry = new PlayerProfileMapProgressionData { MapId = mapId };
        MapProgression.Add(entry);
        return entry;
    }
}

public class PlayerProfileAchievementData
{
    public string AchievementId;
    public float Progression;
    public long UnlockDateAsTicks;
}

public class PlayerProfileAchievementProgression
{
    public List<PlayerProfileAchievementData> Achievements = new List<PlayerProfileAchievementData>();

    public PlayerProfileAchievementData GetOrAdd(string id)
    {
        foreach (PlayerProfileAchievementData a in Achievements)
            if (string.Equals(a.AchievementId, id, StringComparison.OrdinalIgnoreCase)) return a;
        var entry = new PlayerProfileAchievementData { AchievementId = id };
        Achievements.Add(entry);
        return entry;
    }

    public bool IsDone(string id)
    {
        foreach (PlayerProfileAchievementData a in Achievements)
            if (string.Equals(a.AchievementId, id, StringComparison.OrdinalIgnoreCase)) return a.UnlockDateAsTicks > 0;
        return false;
    }
}

/// <summary>What the profile flags as newly unlocked for the menus; nothing here reads it.</summary>
public class PlayerProfileTrackableUnlocks
{
}

public class MatchStats
{
    public string MapId, CharacterIdString, WeaponId;
    public int AffixLevel, EndlessLevel;
    public MatchResult Result;
    public GameModes GameMode;
    public float EndlessCompletedPercent;
    public EndlessType EndlessType;
}

public class PlayerProfileGameStats
{
    public List<MatchStats> AllStatsPerMatch = new List<MatchStats>();
}

public class PlayerProfileCharacterProgressionData
{
    public string CharacterId;
    public int CharacterPrestigeLevel;
    public float CharacterPrestige;

    public string CharacterIdString => CharacterId;
    public CharactersType CharacterIdAsEnum => Enum.TryParse(CharacterId, true, out CharactersType c) ? c : CharactersType.Unkown;
}

public class PlayerProfileCharacterProgression
{
    public List<PlayerProfileCharacterProgressionData> Progress = new List<PlayerProfileCharacterProgressionData>();

    public void AddProgress(PlayerProfileCharacterProgressionData entry) => Progress.Add(entry);
}

public class PlayerProfileMasteryProgressData
{
    public string CharacterId;
    public int CharacterMasteryDifficultyTier, CharacterMasteryDynamicLevel;

    public string CharacterIdString => CharacterId;
}

public class PlayerProfileMasteryProgression
{
    public List<PlayerProfileMasteryProgressData> Progress = new List<PlayerProfileMasteryProgressData>();
}

public class PlayerProfileCrusadeProgressData
{
    public string CharacterId;
    public int DifficultyTier, DynamicLevel;

    public string CharacterIdString => CharacterId;
}

public class PlayerProfileCrusadeProgression
{
    public List<PlayerProfileCrusadeProgressData> Progress = new List<PlayerProfileCrusadeProgressData>();
}

public class PlayerProfileSkillTreeItem
{
    public int IdHash;
    public int Level;
}

public class PlayerProfileSkillTree
{
    public List<PlayerProfileSkillTreeItem> Items = new List<PlayerProfileSkillTreeItem>();

    /// <summary>Raises a node by level levels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Add(int level, SkillTreeItemSO skillTreeItem)
    {
        if (TryGetSkillTreeItem(skillTreeItem.IdHash, out _, out PlayerProfileSkillTreeItem item)) item.Level += level;
        else Items.Add(new PlayerProfileSkillTreeItem { IdHash = skillTreeItem.IdHash, Level = level });
    }

    public bool TryGetSkillTreeItem(int idHash, out int level, out PlayerProfileSkillTreeItem item)
    {
        foreach (PlayerProfileSkillTreeItem i in Items)
            if (i.IdHash == idHash)
            {
                level = i.Level;
                item = i;
                return true;
            }
        level = 0;
        item = null;
        return false;
    }
}

public class PlayerProfileCurrencies
{
    public int MinorSoulstones, CorruptedSoulstones, VileSoulstones, WickedSoulstones, HatefulSoulstones, RogueSoulstones;
}

public class PlayerProfileInventory
{
    public List<InventoryItemData> Items = new List<InventoryItemData>();

    public InventoryItemData TryGetItemById(ItemId id)
    {
        foreach (InventoryItemData i in Items)
            if (i != null && i.ItemId == id) return i;
        return null;
    }
}

namespace MilkshakeDev.UnityUtilities.Util
{
    public class PlayerDataUtil
    {
        /// <summary>The parts of a profile a save can name. A few keep fixed numbers.</summary>
        public enum SaveFileKind
        {
            CoreProfileData = 0,
            CharactersProgression = 1,
            CURRENCY = 2,
            PROFILE = 3,
            ACHIEVEMENTS = 4,
            AchievementsProgression = 5,
            SettingsProgression = 6,
            WeaponsUnlock = 7,
            CurrencyCoreProfileData = 8,
            SkillTree = 9,
            ItemInventory = 10,
            MapData = 11,
            STATISTICS = 13,
        }

        public static PlayerDataUtil Default;

        public readonly string SaveFolder;
        private bool _saving;

        public PlayerDataUtil(string saveFolder)
        {
            SaveFolder = saveFolder;
        }

        public bool IsSaveInProgress() => _saving;

        /// <summary>Each slot is one file here, so any request rewrites the whole profile.</summary>
        public void RequestSaveFiles(PlayerProfile profile, Il2CppStructArray<SaveFileKind> kinds)
        {
            _saving = true;
            try
            {
                Directory.CreateDirectory(SaveFolder);
                File.WriteAllText(PathOf(profile.Index), JsonSerializer.Serialize(profile, Options));
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>Every profile found in the save folder, by slot.</summary>
        public System.Collections.Generic.Dictionary<int, PlayerProfile> LoadAll()
        {
            var profiles = new System.Collections.Generic.Dictionary<int, PlayerProfile>();
            for (int slot = 0; slot <= 3; slot++)
                if (File.Exists(PathOf(slot)))
                    profiles[slot] = JsonSerializer.Deserialize<PlayerProfile>(File.ReadAllText(PathOf(slot)), Options);
            return profiles;
        }

        private string PathOf(int slot) => Path.Combine(SaveFolder, "profile" + slot + ".json");

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            IgnoreReadOnlyProperties = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(), new InteropListConverter() }
        };

        /// <summary>Writes the interop layer's lists as JSON arrays.</summary>
        private sealed class InteropListConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

            public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
                => (JsonConverter)Activator.CreateInstance(typeof(Items<>).MakeGenericType(type.GetGenericArguments()));

            private sealed class Items<T> : JsonConverter<List<T>>
            {
                public override List<T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
                {
                    var list = new List<T>();
                    foreach (T item in JsonSerializer.Deserialize<T[]>(ref reader, options)) list.Add(item);
                    return list;
                }

                public override void Write(Utf8JsonWriter writer, List<T> list, JsonSerializerOptions options)
                {
                    var items = new T[list.Count];
                    for (int i = 0; i < items.Length; i++) items[i] = list[i];
                    JsonSerializer.Serialize(writer, items, options);
                }
            }
        }
    }
}
