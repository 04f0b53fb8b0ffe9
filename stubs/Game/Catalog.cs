// Stand-in for the game's catalog: its enums, the Global access point and the collections of
// characters, weapons, maps, curse tiers, skill-tree nodes, achievements, modes, prestige and items,
// holding a small made-up catalog built at boot.
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using Il2CppSystems.Items;
using UnityEngine;

public enum CharactersType { None, Unkown, Warden, Seer, Brute, Wisp }
public enum AffixTier { None, Tier1, Tier2, Tier3, Tier4, Tier5 }
public enum MatchResult { Defeat, Victory }
public enum GameModes { Normal, Challenges, Endless, Mastery, Crusade }
public enum EndlessType { None }
public enum MapBiome { Desert, Snow, Crypt, Water }
public enum AchievementRewardType { None, Character, GameMode, Weapon }

public static class Global
{
    /// <summary>The profile of the picked save slot; null on the slot screen.</summary>
    public static PlayerProfile PlayerProfile;
    public static CharacterCollection CharacterCollection;
    public static WeaponCollection WeaponCollection;
    public static MapCollection MapCollection;
    public static AffixCollection AffixCollection;
    public static SkillTreeCollectionBundle SkillTreeCollectionBundle;
    public static AchievementCollectionSO AchievementCollection;
    public static GameModeCollection GameModeCollection;
    public static PrestigeConfig PrestigeConfig;
    public static ItemCollection ItemCollection;
}

public class CharacterDefinition
{
    public CharactersType CharacterId;
    public bool AutoUnlock, Hidden, Unavailable;
    /// <summary>Sold on the character screen (otherwise auto-unlocked or an achievement reward).</summary>
    public bool Purchasable;
}

public class CharacterCollection : ScriptableObject
{
    public List<CharacterDefinition> Characters = new List<CharacterDefinition>();
}

public class WeaponDefinition : ScriptableObject
{
    public string WeaponId, MainSkillId;
    public bool AutoUnlock, Hidden;
    /// <summary>The character-level achievement that must be done before the blacksmith works it.</summary>
    public string RequiredAchievementId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreRequirementsMet(PlayerProfile profile)
        => string.IsNullOrEmpty(RequiredAchievementId) || profile.AchievementProgression.IsDone(RequiredAchievementId);
}

public class CharacterWeapons
{
    public CharactersType CharacterId;
    public List<WeaponDefinition> Definitions = new List<WeaponDefinition>();
}

public class WeaponCollection : ScriptableObject
{
    public List<CharacterWeapons> WeaponsPerCharacter = new List<CharacterWeapons>();

    public bool TryGetWeaponDefinitionById(string weaponId, ref WeaponDefinition definition, ref CharactersType character)
    {
        foreach (CharacterWeapons per in WeaponsPerCharacter)
            foreach (WeaponDefinition w in per.Definitions)
                if (string.Equals(w.WeaponId, weaponId, System.StringComparison.OrdinalIgnoreCase))
                {
                    definition = w;
                    character = per.CharacterId;
                    return true;
                }
        return false;
    }
}

public class MapDefinition
{
    public string MapId;
    public int NumericalId;
    public MapBiome Biome;
    public bool Unavailable, IgnoreInMapList, IsCrusadeMap;
    /// <summary>The achievement that opens the map; none for the starting map.</summary>
    public string RequiredAchievementId;
}

public class MapCollection : ScriptableObject
{
    public List<MapDefinition> Maps = new List<MapDefinition>();
}

public class AffixTierDefinition
{
    public AffixTier Tier;
}

public class AffixCollection : ScriptableObject
{
    public List<AffixTierDefinition> AffixTiers = new List<AffixTierDefinition>();

    public int GetRequiredCurseLevelForTier(AffixTier tier) => (int)tier * 2;

    /// <summary>The highest tier a run at this curse level plays.</summary>
    public AffixTier GetTierForCurseLevel(int curse)
    {
        AffixTier best = AffixTier.None;
        foreach (AffixTierDefinition t in AffixTiers)
            if (curse >= GetRequiredCurseLevelForTier(t.Tier) && t.Tier > best) best = t.Tier;
        return best;
    }
}

public class SkillTreeItemSO : ScriptableObject
{
    public string Id;
    public int IdHash;
    public CharactersType CharactersType;
}

public class SkillTreeUnlockRuneSO : SkillTreeItemSO
{
    public string RuneId;
    public Sprite Icon;

    public Sprite GetSkillIcon() => Icon;
}

public class SkillTreeCollectionBundle : ScriptableObject
{
    /// <summary>Every node of every character's tree.</summary>
    public List<SkillTreeItemSO> Items = new List<SkillTreeItemSO>();
    public List<SkillTreeItemSO> _skillTreeUnlockRuneNodes = new List<SkillTreeItemSO>();

    public bool TryGetSkillTreeItemByRuneId(string runeId, out SkillTreeItemSO item, out CharactersType character)
    {
        foreach (SkillTreeItemSO node in _skillTreeUnlockRuneNodes)
            if (node is SkillTreeUnlockRuneSO rune && string.Equals(rune.RuneId, runeId, System.StringComparison.OrdinalIgnoreCase))
            {
                item = node;
                character = node.CharactersType;
                return true;
            }
        item = null;
        character = CharactersType.None;
        return false;
    }
}

public class AchievementDefinitionSO : ScriptableObject
{
    public string Id;
    public bool Disabled, HiddenUntilCompleted;
    public AchievementRewardType RewardType;
    /// <summary>Condition: this character reaches this prestige level.</summary>
    public CharactersType LevelCharacter;
    public int Level;
    /// <summary>Condition: a won match (on VictoryMapId when set).</summary>
    public bool ForVictory;
    public string VictoryMapId;
}

public class AchievementUnlockCharacterSO : AchievementDefinitionSO
{
    public CharactersType CharacterId;
}

public class GameModeData
{
    public AchievementDefinitionSO RequiredAchievement;
}

public class GameModeDefinition : ScriptableObject
{
    public GameModes GameModeType;
    public bool UnlockedByDefault;
    public GameModeData GameModeData = new GameModeData();
}

public class GameModeCollection : ScriptableObject
{
    public List<GameModeDefinition> Modes = new List<GameModeDefinition>();
}

public class PrestigeConfig : ScriptableObject
{
    public float PrestigePerLevel = 100f;

    public float GetRequirementForLevel(int level) => PrestigePerLevel * level;
}

namespace Il2CppSystems.Items
{
    public enum ItemId { Nothing, CommonSilver, UncommonSapphire, RareMithril, Souls }
    public enum ItemType { Materials, Currency }

    public class InventoryItemData
    {
        public ItemId ItemId;
        public int Quantity;
    }

    public class ItemDefinition
    {
        public ItemId ItemId;
        public ItemType ItemType;
    }

    public class ItemCollection : ScriptableObject
    {
        public List<ItemDefinition> Items = new List<ItemDefinition>();
    }
}

/// <summary>Builds the made-up catalog into Global.</summary>
public static class Catalog
{
    public static void Build()
    {
        var chars = new CharacterCollection();
        chars.Characters.Add(new CharacterDefinition { CharacterId = CharactersType.Warden, AutoUnlock = true });
        chars.Characters.Add(new CharacterDefinition { CharacterId = CharactersType.Seer, Purchasable = true });
        chars.Characters.Add(new CharacterDefinition { CharacterId = CharactersType.Brute, Purchasable = true });
        chars.Characters.Add(new CharacterDefinition { CharacterId = CharactersType.Wisp });
        Global.CharacterCollection = chars;

        var weapons = new WeaponCollection();
        AddWeapon(weapons, CharactersType.Warden, "WeaponWarden-Sword", null);
        AddWeapon(weapons, CharactersType.Warden, "WeaponWarden-Axe", "WardenLevel5");
        AddWeapon(weapons, CharactersType.Seer, "WeaponSeer-Staff", "SeerLevel5");
        AddWeapon(weapons, CharactersType.Brute, "WeaponBrute-Club", "BruteLevel5");
        AddWeapon(weapons, CharactersType.Wisp, "WeaponWisp-Orb", "WispLevel5");
        Global.WeaponCollection = weapons;

        var maps = new MapCollection();
        string[] mapIds = { "SurvivorsDesert", "FrozenPeak", "AshenCrypt", "SunkenTemple" };
        for (int i = 0; i < mapIds.Length; i++)
            maps.Maps.Add(new MapDefinition { MapId = mapIds[i], NumericalId = i + 1, Biome = (MapBiome)i, RequiredAchievementId = i == 0 ? null : "DesertCleared" });
        Global.MapCollection = maps;

        var affixes = new AffixCollection();
        for (int t = 1; t <= 5; t++) affixes.AffixTiers.Add(new AffixTierDefinition { Tier = (AffixTier)t });
        Global.AffixCollection = affixes;

        var tree = new SkillTreeCollectionBundle();
        AddNode(tree, new SkillTreeItemSO { Id = "WardenVitality", CharactersType = CharactersType.Warden });
        AddNode(tree, new SkillTreeUnlockRuneSO { Id = "WardenFire", RuneId = "RuneOfFire", CharactersType = CharactersType.Warden });
        AddNode(tree, new SkillTreeUnlockRuneSO { Id = "SeerFrost", RuneId = "RuneOfFrost", CharactersType = CharactersType.Seer });
        AddNode(tree, new SkillTreeUnlockRuneSO { Id = "BruteStone", RuneId = "RuneOfStone", CharactersType = CharactersType.Brute });
        Global.SkillTreeCollectionBundle = tree;

        var achievements = new AchievementCollectionSO();
        foreach (string mode in new[] { "Challenges", "Endless", "Mastery", "Crusade" })
            achievements.AllAchievements.Add(new AchievementDefinitionSO { Id = "Unlock" + mode, RewardType = AchievementRewardType.GameMode });
        achievements.AllAchievements.Add(new AchievementUnlockCharacterSO { Id = "UnlockWisp", RewardType = AchievementRewardType.Character, CharacterId = CharactersType.Wisp });
        foreach (CharactersType c in new[] { CharactersType.Warden, CharactersType.Seer, CharactersType.Brute, CharactersType.Wisp })
            achievements.AllAchievements.Add(new AchievementDefinitionSO { Id = c + "Level5", RewardType = AchievementRewardType.Weapon, LevelCharacter = c, Level = 5 });
        achievements.AllAchievements.Add(new AchievementDefinitionSO { Id = "FirstVictory", ForVictory = true });
        achievements.AllAchievements.Add(new AchievementDefinitionSO { Id = "DesertCleared", ForVictory = true, VictoryMapId = "SurvivorsDesert" });
        Global.AchievementCollection = achievements;

        var modes = new GameModeCollection();
        foreach (GameModes m in new[] { GameModes.Normal, GameModes.Challenges, GameModes.Endless, GameModes.Mastery, GameModes.Crusade })
        {
            var def = new GameModeDefinition { GameModeType = m, UnlockedByDefault = m == GameModes.Normal };
            if (m != GameModes.Normal) def.GameModeData.RequiredAchievement = achievements.GetAchievementById("Unlock" + m);
            modes.Modes.Add(def);
        }
        Global.GameModeCollection = modes;

        Global.PrestigeConfig = new PrestigeConfig();

        var items = new ItemCollection();
        foreach (ItemId id in new[] { ItemId.CommonSilver, ItemId.UncommonSapphire, ItemId.RareMithril })
            items.Items.Add(new ItemDefinition { ItemId = id, ItemType = ItemType.Materials });
        items.Items.Add(new ItemDefinition { ItemId = ItemId.Souls, ItemType = ItemType.Currency });
        Global.ItemCollection = items;
    }

    static void AddWeapon(WeaponCollection weapons, CharactersType character, string id, string requirement)
    {
        CharacterWeapons per = null;
        foreach (CharacterWeapons p in weapons.WeaponsPerCharacter) if (p.CharacterId == character) per = p;
        if (per == null) weapons.WeaponsPerCharacter.Add(per = new CharacterWeapons { CharacterId = character });
        per.Definitions.Add(new WeaponDefinition { WeaponId = id, MainSkillId = id.Substring(id.IndexOf('-') + 1) + "Strike", AutoUnlock = requirement == null, RequiredAchievementId = requirement });
    }

    static void AddNode(SkillTreeCollectionBundle tree, SkillTreeItemSO node)
    {
        node.IdHash = Hash(node.Id);
        tree.Items.Add(node);
        if (node is SkillTreeUnlockRuneSO) tree._skillTreeUnlockRuneNodes.Add(node);
    }

    /// <summary>A hash that stays the same from run to run, so saves keep their node keys.</summary>
    static int Hash(string id)
    {
        int h = 17;
        foreach (char c in id) h = unchecked(h * 31 + c);
        return h;
    }
}
