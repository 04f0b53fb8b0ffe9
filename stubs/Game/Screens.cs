// Stand-in for the game's menu screens: map selection (level-selection module, map tiles, fight
// button), the cathedral and titan mode screens, the character screen, the blacksmith and the
// skill tree, laid out as tiles on the game canvas "GameUI".
using System.Runtime.CompilerServices;
using UnityEngine;
using Kind = MilkshakeDev.UnityUtilities.Util.PlayerDataUtil.SaveFileKind;

public class MapItem : MonoBehaviour
{
    public string MapId;
    public string RequiredAchievementId;
    public MapSelectionLevelSelectionModule Module;

    public bool IsRequiredAchievementCompleted
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => string.IsNullOrEmpty(RequiredAchievementId)
            || (Global.PlayerProfile != null && Global.PlayerProfile.AchievementProgression.IsDone(RequiredAchievementId));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectPressed()
    {
        if (IsRequiredAchievementCompleted) Module.SelectMap(this);
    }
}

public class MapSelectionLevelSelectionModule : MonoBehaviour
{
    public MapItem SelectedMapItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectMap(MapItem mapItem) => SelectedMapItem = mapItem;
}

public class MapSelectionSurvivorsScreenPanel : MonoBehaviour
{
    public MapSelectionLevelSelectionModule LevelSelectionModule;
    // The run's pickers: character, weapon, curse level and mode.
    public CharactersType Character = CharactersType.Warden;
    public string WeaponId;
    public int Curse;
    public GameModes Mode;

    /// <summary>Why the fight button is greyed out, or null when a run can start.</summary>
    public string WhyNotFight()
    {
        PlayerProfile profile = Global.PlayerProfile;
        MapItem item = LevelSelectionModule.SelectedMapItem;
        if (profile == null) return "no save slot";
        if (item == null) return "no map picked";
        if (!item.IsRequiredAchievementCompleted) return item.MapId + " is locked";
        if (!profile.UnlockedCharacters.UnlockedCharacterIdsEnums.Contains(Character)) return Character + " is not unlocked";
        if (string.IsNullOrEmpty(WeaponId)) return Character + " has no weapon";
        WeaponDefinition weapon = null;
        CharactersType owner = CharactersType.None;
        if (!Global.WeaponCollection.TryGetWeaponDefinitionById(WeaponId, ref weapon, ref owner) || owner != Character
            || !profile.UnlockedWeapons.UnlockedWeaponIds.Contains(weapon.WeaponId))
            return WeaponId + " is not an owned weapon of " + Character;
        foreach (GameModeDefinition mode in Global.GameModeCollection.Modes)
            if (mode.GameModeType == Mode && !mode.UnlockedByDefault && !profile.AchievementProgression.IsDone(mode.GameModeData.RequiredAchievement.Id))
                return Mode + " mode is locked";
        // A curse tier opens once the tier below it was completed on this map.
        AffixTier tier = Global.AffixCollection.GetTierForCurseLevel(Curse);
        if (tier > AffixTier.Tier1 && (profile.MapProgression.Find(item.MapId)?.TierProgress(tier - 1) ?? 0f) < 1f)
            return "curse " + Curse + " needs tier " + ((int)tier - 1) + " done on " + item.MapId;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFightPressed()
    {
        if (WhyNotFight() == null) GameRun.Start(LevelSelectionModule.SelectedMapItem.MapId, Character, WeaponId, Curse, Mode);
    }
}

public class MapSelectionMasteryScreenPanel : MonoBehaviour { }

public class MapSelectionCrusadeScreenPanel : MonoBehaviour { }

public class CharacterScreenListItem : MonoBehaviour
{
    public CharactersType CharacterId;
}

public class CharacterScreenPanel : MonoBehaviour
{
    public CharactersType CurrentlyInspectedCharacterId = CharactersType.Warden;
    public bool IsSetUp;
    /// <summary>The owned weapons of the inspected character, as the weapon area lists them.</summary>
    public System.Collections.Generic.List<string> WeaponArea = new System.Collections.Generic.List<string>();

    public void ForceWeaponAreaRebuild()
    {
        WeaponArea.Clear();
        PlayerProfile profile = Global.PlayerProfile;
        if (profile == null) return;
        foreach (CharacterWeapons per in Global.WeaponCollection.WeaponsPerCharacter)
            if (per.CharacterId == CurrentlyInspectedCharacterId)
                foreach (WeaponDefinition w in per.Definitions)
                    if (profile.UnlockedWeapons.UnlockedWeaponIds.Contains(w.WeaponId)) WeaponArea.Add(w.WeaponId);
    }

    /// <summary>Selects an owned character; buys a purchasable one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectPressed()
    {
        PlayerProfile profile = Global.PlayerProfile;
        CharactersType id = CurrentlyInspectedCharacterId;
        if (profile == null || profile.UnlockedCharacters.UnlockedCharacterIdsEnums.Contains(id)) return;
        bool purchasable = false;
        foreach (CharacterDefinition c in Global.CharacterCollection.Characters)
            if (c.CharacterId == id) purchasable = c.Purchasable;
        if (!purchasable) return;
        profile.UnlockCharacter(id);
        AchievementCollectionSO achievements = Global.AchievementCollection;
        achievements.UpdateUnlockCharacterAchievements(profile.UnlockedCharacters, profile.AchievementProgression, profile.TrackableUnlocks);
        achievements.UpdateUnlockCharacterCountAchievements(profile.UnlockedCharacters, profile.AchievementProgression, profile.TrackableUnlocks);
        GameFlow.Save(profile, Kind.CoreProfileData, Kind.CharactersProgression, Kind.AchievementsProgression);
        ForceWeaponAreaRebuild();
    }
}

public class CraftingWeaponListItem
{
    public WeaponDefinition Definition;
}

public class CraftingScreenPanel : MonoBehaviour
{
    public bool IsSetUp;
    public CraftingWeaponListItem CurrentSelectedWeapon;
    public System.Collections.Generic.List<CraftingWeaponListItem> Rows = new System.Collections.Generic.List<CraftingWeaponListItem>();
    /// <summary>Rows that could be crafted now (unowned, requirement met).</summary>
    public int Notifications;

    public void SetupCharacterWeapons(CharactersType character)
    {
        Rows.Clear();
        foreach (CharacterWeapons per in Global.WeaponCollection.WeaponsPerCharacter)
            if (per.CharacterId == character)
                foreach (WeaponDefinition w in per.Definitions) Rows.Add(new CraftingWeaponListItem { Definition = w });
        CurrentSelectedWeapon = Rows.Count > 0 ? Rows[0] : null;
        IsSetUp = true;
    }

    public void UpdateNotifications()
    {
        Notifications = 0;
        PlayerProfile profile = Global.PlayerProfile;
        if (profile == null) return;
        foreach (CraftingWeaponListItem row in Rows)
            if (profile.WeaponsLevel.GetWeaponLevelByWeaponId(row.Definition.WeaponId) <= 0 && row.Definition.AreRequirementsMet(profile)) Notifications++;
    }

    /// <summary>Shows the weapon's character and selects its row; false for an unknown weapon.</summary>
    public bool SelectWeapon(string weaponId)
    {
        WeaponDefinition definition = null;
        CharactersType character = CharactersType.None;
        if (!Global.WeaponCollection.TryGetWeaponDefinitionById(weaponId, ref definition, ref character)) return false;
        SetupCharacterWeapons(character);
        foreach (CraftingWeaponListItem row in Rows)
            if (row.Definition == definition) CurrentSelectedWeapon = row;
        return true;
    }

    /// <summary>Craft (a weapon at level 0 becomes owned at level 1) or upgrade by one level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOnCraftPressed()
    {
        PlayerProfile profile = Global.PlayerProfile;
        WeaponDefinition weapon = CurrentSelectedWeapon?.Definition;
        if (profile == null || weapon == null || !weapon.AreRequirementsMet(profile)) return;
        profile.WeaponsLevel.UpgradeWeaponLevel(weapon.WeaponId);
        if (profile.WeaponsLevel.GetWeaponLevelByWeaponId(weapon.WeaponId) > 0 && !profile.UnlockedWeapons.UnlockedWeaponIds.Contains(weapon.WeaponId))
            profile.UnlockedWeapons.UnlockedWeaponIds.Add(weapon.WeaponId);
        AchievementCollectionSO achievements = Global.AchievementCollection;
        achievements.UpdateCraftWeaponAchievements(profile.UnlockedWeapons, profile.AchievementProgression, profile.TrackableUnlocks);
        achievements.UpdateCraftAllCharacterWeaponsAchievements(profile.UnlockedCharacters, profile.UnlockedWeapons, profile.AchievementProgression, profile.TrackableUnlocks);
        GameFlow.Save(profile, Kind.WeaponsUnlock, Kind.AchievementsProgression);
        UpdateNotifications();
    }
}

public class SkillTreePanelItem : MonoBehaviour
{
    public SkillTreeItemSO Node;
    public int IdHash;
    public int Level;

    public void Refresh()
    {
        Level = 0;
        Global.PlayerProfile?.SkillTree.TryGetSkillTreeItem(IdHash, out Level, out _);
    }

    /// <summary>Buys one level of the node.</summary>
    public void OnPurchasePressed()
    {
        PlayerProfile profile = Global.PlayerProfile;
        if (profile == null) return;
        profile.SkillTree.Add(1, Node);
        Global.AchievementCollection.UpdateUnlockSkillTreeAchievements(profile.SkillTree, profile.AchievementProgression, profile.TrackableUnlocks);
        GameFlow.Save(profile, Kind.SkillTree, Kind.AchievementsProgression);
        Refresh();
    }
}

/// <summary>The menu screens, each a child of the game canvas; one is shown at a time.</summary>
public static class GameScreens
{
    public static readonly string[] Names = { "maps", "characters", "skilltree", "blacksmith", "cathedral", "titan" };
    static readonly System.Collections.Generic.Dictionary<string, GameObject> Roots = new System.Collections.Generic.Dictionary<string, GameObject>();
    public static MapSelectionSurvivorsScreenPanel Maps;
    public static CharacterScreenPanel Characters;
    public static CraftingScreenPanel Blacksmith;
    public static readonly System.Collections.Generic.List<MapItem> MapItems = new System.Collections.Generic.List<MapItem>();
    public static readonly System.Collections.Generic.List<SkillTreePanelItem> Nodes = new System.Collections.Generic.List<SkillTreePanelItem>();

    private static GameObject _canvas;

    /// <summary>Lays the screens out afresh (a second boot replaces the first).</summary>
    public static void Build()
    {
        if (_canvas != null) Object.Destroy(_canvas);
        Roots.Clear();
        MapItems.Clear();
        Nodes.Clear();
        var canvas = _canvas = new GameObject("GameUI");
        canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.AddComponent<UnityEngine.EventSystems.EventSystem>();
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        camera.transform.SetParent(canvas.transform, false);
        Transform ui = canvas.transform;

        GameObject maps = Root(ui, "maps", "MapSelectionScreen");
        Maps = maps.AddComponent<MapSelectionSurvivorsScreenPanel>();
        Maps.LevelSelectionModule = Tile(maps.transform, "LevelSelection", 0, 0, 1800, 500).AddComponent<MapSelectionLevelSelectionModule>();
        int i = 0;
        foreach (MapDefinition m in Global.MapCollection.Maps)
        {
            MapItem item = Tile(Maps.LevelSelectionModule.transform, "Map_" + m.MapId, -600 + 400 * i++, 0, 300, 200).AddComponent<MapItem>();
            item.MapId = m.MapId;
            item.RequiredAchievementId = m.RequiredAchievementId;
            item.Module = Maps.LevelSelectionModule;
            MapItems.Add(item);
        }

        GameObject characters = Root(ui, "characters", "CharacterScreen");
        Characters = characters.AddComponent<CharacterScreenPanel>();
        i = 0;
        foreach (CharacterDefinition c in Global.CharacterCollection.Characters)
            Tile(characters.transform, "Character_" + c.CharacterId, -600 + 400 * i++, 200, 240, 320).AddComponent<CharacterScreenListItem>().CharacterId = c.CharacterId;

        GameObject tree = Root(ui, "skilltree", "SkillTreeScreen");
        i = 0;
        foreach (SkillTreeItemSO n in Global.SkillTreeCollectionBundle.Items)
        {
            SkillTreePanelItem node = Tile(tree.transform, "Node_" + n.Id, -450 + 300 * i++, 0, 120, 120).AddComponent<SkillTreePanelItem>();
            node.Node = n;
            node.IdHash = n.IdHash;
            Nodes.Add(node);
        }

        Blacksmith = Root(ui, "blacksmith", "BlacksmithScreen").AddComponent<CraftingScreenPanel>();
        Root(ui, "cathedral", "CathedralScreen").AddComponent<MapSelectionMasteryScreenPanel>();
        Root(ui, "titan", "TitanScreen").AddComponent<MapSelectionCrusadeScreenPanel>();
    }

    /// <summary>Opens one screen (or none) and closes the others; false for an unknown name.</summary>
    public static bool Show(string name)
    {
        if (name != "none" && !Roots.ContainsKey(name)) return false;
        foreach (var pair in Roots) pair.Value.SetActive(pair.Key == name);
        if (name == "characters")
        {
            Characters.IsSetUp = true;
            Characters.ForceWeaponAreaRebuild();
        }
        if (name == "blacksmith")
        {
            if (!Blacksmith.IsSetUp) Blacksmith.SetupCharacterWeapons(CharactersType.Warden);
            Blacksmith.UpdateNotifications();
        }
        if (name == "skilltree") foreach (SkillTreePanelItem node in Nodes) node.Refresh();
        return true;
    }

    static GameObject Root(Transform ui, string key, string name)
    {
        GameObject root = Tile(ui, name, 0, 0, 1920, 1080);
        root.SetActive(false);
        Roots[key] = root;
        return root;
    }

    static GameObject Tile(Transform parent, string name, float x, float y, float width, float height)
    {
        var go = new GameObject(name);
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return go;
    }
}
