/*
 * Installs Harmony prefixes that stop the game's own unlock routes for characters, rune nodes,
 * weapon crafting and upgrades, maps, endgame modes and curse tier progress, so that these open
 * only through items the mod grants. Apply installs the patches in groups, and TryPatch turns any
 * failure in a group into a logged warning. Each prefix returns true to let the original method
 * run and false to skip it. Every prefix lets the call through while Granting is set, and most
 * also do so when the active profile is not the configured one. Shared state is the Granting flag,
 * the once-only log set and the cached mode achievement ids; every map check goes through
 * MapIsOpen, which reads GameState.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SoulstoneAP;

/// <summary>
/// Turns the game's own unlock routes into Archipelago checks. Characters, rune
/// nodes, weapon crafting and upgrades above the granted cap, maps and the
/// endgame modes only open through received items. Curse tier progress is
/// dropped while a player exists.
///
/// If a patch does not land on this build, a warning is logged and the vanilla
/// behaviour stands.
/// </summary>
internal static class ItemGating
{
    /// <summary>
    /// Every Harmony instance below is built with this same id, so all of the patches carry one
    /// owner id.
    /// </summary>
    private const string HarmonyId = "soulstone.ap.itemgating";

    /// <summary>Raised while our own code grants characters or levels up runes, so
    /// the paths we patch do not refuse their own work.</summary>
    public static bool Granting;

    /// <summary>
    /// Static and never reset, so the map getter's info line is written once per process.
    /// </summary>
    private static bool _mapGetterLogged;

    public static void Apply(ConfigEntry<bool> enabled)
    {
        ManualLogSource log = Plugin.Logger;
        // When the switch is off, nothing is patched and none of the prefixes below can run.
        if (!enabled.Value)
        {
            log.LogInfo("ItemGating: characters / runes / modes keep their normal unlock routes");
            return;
        }

        TryPatch(log, "characters can only be unlocked by items", () =>
        {
            // AccessTools returns null rather than throwing when the method is absent, so each
            // group checks for null and throws itself, letting TryPatch report it.
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(PlayerProfileUnlockedCharacters), "AddUnlockedCharacter");
            if (method == null)
            {
                throw new System.MissingMemberException("PlayerProfileUnlockedCharacters.AddUnlockedCharacter");
            }
            // Returning false from this prefix skips AddUnlockedCharacter entirely, so the
            // character is simply not added.
            new Harmony(HarmonyId).Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockAchievementCharacter))));
        }, "characters keep the achievement route");

        TryPatch(log, "rune nodes can only be unlocked by items", () =>
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(PlayerProfileSkillTree), "Add");
            if (method == null)
            {
                throw new System.MissingMemberException("PlayerProfileSkillTree.Add");
            }
            new Harmony(HarmonyId).Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockLocalRuneBuy))));
        }, "rune nodes stay buyable");

        // Two patches go in here. If UpgradeWeaponLevel cannot be found, the press prefix has
        // already been installed and stays in place while the warning is logged.
        TryPatch(log, "blacksmith upgrades stop at the highest cap an item granted", () =>
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(CraftingScreenPanel), "DoOnCraftPressed");
            if (method == null)
            {
                throw new System.MissingMemberException("CraftingScreenPanel.DoOnCraftPressed");
            }
            new Harmony(HarmonyId).Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockBlacksmithPress))));
            System.Reflection.MethodInfo upgrade = AccessTools.Method(typeof(PlayerProfileWeaponsLevel), "UpgradeWeaponLevel");
            if (upgrade == null)
            {
                throw new System.MissingMemberException("PlayerProfileWeaponsLevel.UpgradeWeaponLevel");
            }
            new Harmony(HarmonyId).Patch(upgrade, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockWeaponUpgrade))));
        }, "the blacksmith upgrades without a ceiling");

        TryPatch(log, "characters cannot be bought before their item arrives", () =>
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(CharacterScreenPanel), "OnSelectPressed");
            if (method == null)
            {
                throw new System.MissingMemberException("CharacterScreenPanel.OnSelectPressed");
            }
            new Harmony(HarmonyId).Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockCharacterPurchase))));
            // The controller purchase path is optional on this build.
            System.Reflection.MethodInfo controller = AccessTools.Method(typeof(CharacterScreenPanel), "ControllerPurchase");
            // When ControllerPurchase is missing, the group still counts as successful and only
            // OnSelectPressed is gated.
            if (controller != null)
            {
                new Harmony(HarmonyId).Patch(controller, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockCharacterPurchase))));
            }
        }, "the character screen still sells characters");

        // Four patches cover a map: the lock flag shown in the UI, the select handler, the
        // module's SelectMap, and the fight button that starts a run.
        TryPatch(log, "maps can only be opened once their item arrived", () =>
        {
            // The lock getter decides whether a map shows as open.
            System.Reflection.MethodInfo getter = AccessTools.PropertyGetter(typeof(MapItem), nameof(MapItem.IsRequiredAchievementCompleted));
            if (getter == null)
            {
                throw new System.MissingMemberException("MapItem.IsRequiredAchievementCompleted");
            }
            // This prefix sets __result and returns false, so the getter's value is replaced
            // rather than merely filtered.
            new Harmony(HarmonyId).Patch(getter, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(MapRequirementMet))));
            System.Reflection.MethodInfo handler = AccessTools.Method(typeof(MapItem), "OnSelectPressed");
            if (handler == null)
            {
                throw new System.MissingMemberException("MapItem.OnSelectPressed");
            }
            new Harmony(HarmonyId).Patch(handler, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockMapSelection))));
            System.Reflection.MethodInfo select = AccessTools.Method(typeof(MapSelectionLevelSelectionModule), "SelectMap");
            if (select == null)
            {
                throw new System.MissingMemberException("MapSelectionLevelSelectionModule.SelectMap");
            }
            new Harmony(HarmonyId).Patch(select, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockMapPick))));

            System.Reflection.MethodInfo fight = AccessTools.Method(typeof(MapSelectionSurvivorsScreenPanel), nameof(MapSelectionSurvivorsScreenPanel.OnFightPressed));
            if (fight == null)
            {
                throw new System.MissingMemberException("MapSelectionSurvivorsScreenPanel.OnFightPressed");
            }
            new Harmony(HarmonyId).Patch(fight, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockMapFight))));
        }, "maps keep their achievement unlock");

        TryPatch(log, "endgame modes cannot be unlocked by their achievement", () =>
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(AchievementCollectionSO), nameof(AchievementCollectionSO.CompleteSpecificAchievement));
            if (method == null)
            {
                throw new System.MissingMemberException("AchievementCollectionSO.CompleteSpecificAchievement");
            }
            // Gating at CompleteSpecificAchievement catches completion by id, whichever code path
            // triggers it.
            new Harmony(HarmonyId).Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockRewardAchievement))));
        }, "modes keep the achievement route");

        TryPatch(log, "curse tier progress is dropped as it happens", () =>
        {
            System.Reflection.MethodInfo setter = AccessTools.PropertySetter(typeof(PlayerProfileAffixTierProgressionData), nameof(PlayerProfileAffixTierProgressionData.Progression));
            if (setter == null)
            {
                throw new System.MissingMemberException("PlayerProfileAffixTierProgressionData.Progression");
            }
            // A setter prefix that returns false leaves the stored Progression at its old value.
            new Harmony(HarmonyId).Patch(setter, prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemGating), nameof(BlockTierProgress))));
        }, "curse tiers are clamped after the fact instead");
    }

    /// <summary>
    /// Any exception thrown inside patch, including the MissingMemberException raised for a null
    /// lookup, becomes one warning line that carries okMessage and failureNote. Patches applied
    /// before the throw are not undone.
    /// </summary>
    private static void TryPatch(ManualLogSource log, string okMessage, System.Action patch, string failureNote)
    {
        try
        {
            patch();
            log.LogInfo($"ItemGating: {okMessage}");
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"ItemGating: could not patch for '{okMessage}' ({ex.GetType().Name}: {ex.Message}) - {failureNote}");
        }
    }

    /// <summary>
    /// Compares the live profile's Index with the AllowedProfile config value. A null profile or an
    /// exception yields false, and every caller treats false as permission for the original call,
    /// so on other profiles the game behaves normally.
    /// </summary>
    private static bool OnAllowedProfile()
    {
        try
        {
            PlayerProfile profile = Global.PlayerProfile;
            return profile != null && profile.Index == Plugin.AllowedProfile.Value;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: profile check failed: {ex.Message}");
            return false;
        }
    }

    // Each blocked thing is logged once, so repeated UI refreshes do not bury
    // the lines that matter in identical noise.
    private static readonly HashSet<string> Logged = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// HashSet.Add returns false for a text already seen, case-insensitively. Messages that embed
    /// levels or values, such as "level 3 of 3" and "level 4 of 3", count as different and are each
    /// logged once.
    /// </summary>
    private static void Note(string what)
    {
        if (!Logged.Add(what))
        {
            return;
        }
        Plugin.Logger?.LogInfo($"ItemGating: blocked {what} (only an Archipelago item can unlock it)");
    }

    // ---- characters: sold -> granted ---------------------------------------

    private static bool BlockAchievementCharacter(PlayerProfileUnlockedCharacters __instance, CharactersType characterId)
    {
        // Harmony binds __instance and characterId by name to the patched method's instance and
        // argument. Granting lets the mod's own grants pass through the same AddUnlockedCharacter
        // call.
        if (Granting || __instance == null || !OnAllowedProfile())
        {
            return true;
        }
        // Only *new* unlocks are refused; a character already owned passes.
        try
        {
            // A failure while reading the owned list lets the unlock through instead of refusing
            // it.
            foreach (CharactersType owned in __instance.UnlockedCharacterIdsEnums)
            {
                if (owned == characterId)
                {
                    return true; // already ours; re-adding changes nothing
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: character check failed: {ex.Message}");
            return true;
        }
        // Reaching this point means a character not yet owned is being added while Granting is not
        // set, so the addition is skipped.
        Note($"{characterId} from its unlock achievement");
        return false;
    }

    // ---- characters: the buy button ----------------------------------------
    //
    // Selecting an owned character goes through; buying one whose item has not
    // arrived is refused.

    private static bool BlockCharacterPurchase(CharacterScreenPanel __instance)
    {
        // The same prefix serves both the mouse and the controller handler, since both take only
        // the panel instance.
        if (Granting || __instance == null)
        {
            return true;
        }
        if (!OnAllowedProfile())
        {
            return true;
        }
        PlayerProfile profile = Global.PlayerProfile;
        if (profile == null)
        {
            return true;
        }
        CharactersType characterId;
        try
        {
            // The inspected character is read inside the try, so a failure reading it allows the
            // press rather than refusing it.
            characterId = __instance.CurrentlyInspectedCharacterId;
            foreach (CharactersType owned in profile.UnlockedCharacters.UnlockedCharacterIdsEnums)
            {
                if (owned == characterId)
                {
                    // An owned character passes, so pressing select on it behaves as the normal
                    // choose action.
                    return true; // arrived via an item: a normal select
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: character buy check failed: {ex.Message}");
            return true;
        }
        // The whole press handler is skipped, so nothing is bought and no currency is spent.
        Note($"buying character '{characterId}' before its item arrived");
        return false;
    }

    // ---- rune nodes ----------------------------------------------------------

    private static bool BlockLocalRuneBuy(int level, SkillTreeItemSO skillTreeItem)
    {
        // A level of zero or below and a null node pass untouched. Only a positive-level add with
        // Granting unset is considered for refusal.
        if (Granting || level <= 0 || skillTreeItem == null || !OnAllowedProfile())
        {
            return true;
        }
        SkillTreeUnlockRuneSO rune;
        try
        {
            rune = skillTreeItem.TryCast<SkillTreeUnlockRuneSO>();
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: rune cast failed: {ex.Message}");
            return true;
        }
        if (rune == null)
        {
            return true; // not a rune node: always allowed
        }
        // The id is used only for the log text, falling back to the node's own Id when RuneId is
        // null.
        string runeId = rune.RuneId ?? skillTreeItem.Id;
        Note($"a local purchase of rune node '{runeId}'");
        return false;
    }

    // ---- modes and 'first win' picks ---------------------------------------

    private static List<string> _modeAchievements;

    /// <summary>RequiredAchievement ids of every Challenge/Endless mode, read once
    /// from the mode collection. Gating these by id works no matter which code
    /// path completes the achievement.</summary>
    private static List<string> ModeAchievements()
    {
        // The result is cached even when reading failed part way, so an empty or partial list from
        // an early failure is kept and never read again.
        if (_modeAchievements != null)
        {
            return _modeAchievements;
        }
        List<string> ids = new();
        try
        {
            foreach (GameModeDefinition mode in Global.GameModeCollection.Modes)
            {
                if (mode == null)
                {
                    continue;
                }
                GameModes type = mode.GameModeType;
                // Only Challenges and Endless modes contribute ids; other mode types are ignored.
                if (type != GameModes.Challenges && type != GameModes.Endless)
                {
                    continue;
                }
                AchievementDefinitionSO required = mode.GameModeData?.RequiredAchievement;
                // Modes without a required achievement, or with an empty id, add nothing.
                if (required != null && !string.IsNullOrEmpty(required.Id))
                {
                    ids.Add(required.Id);
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogWarning($"ItemGating: could not read the mode requirements: {ex.Message}");
        }
        _modeAchievements = ids;
        return ids;
    }

    private static bool BlockRewardAchievement(string achievementId)
    {
        // Harmony binds achievementId by name to the argument of CompleteSpecificAchievement.
        if (Granting || string.IsNullOrEmpty(achievementId) || !OnAllowedProfile())
        {
            return true;
        }
        // Mode achievements are refused outright; a character reward is refused
        // only while that character is not owned yet.
        try
        {
            // List.Contains compares ids by ordinal equality, so the id must match the mode
            // definition's id exactly.
            if (ModeAchievements().Contains(achievementId))
            {
                Note($"achievement '{achievementId}' unlocking an endgame mode");
                return false;
            }
            // Unknown ids and achievements that do not unlock a character fall through to the
            // original method.
            AchievementDefinitionSO definition = Global.AchievementCollection?.GetAchievementById(achievementId);
            if (definition == null)
            {
                return true;
            }
            AchievementUnlockCharacterSO characterReward = definition.TryCast<AchievementUnlockCharacterSO>();
            if (characterReward == null)
            {
                return true; // not a character reward
            }
            PlayerProfile profile = Global.PlayerProfile;
            if (profile == null)
            {
                return true;
            }
            // A character reward is refused only while that character is missing, so an
            // achievement for an owned character still completes.
            foreach (CharactersType owned in profile.UnlockedCharacters.UnlockedCharacterIdsEnums)
            {
                if (owned == characterReward.CharacterId)
                {
                    return true; // already there: nothing new to gate
                }
            }
            Note($"achievement '{achievementId}' unlocking character '{characterReward.CharacterId}'");
            return false;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: achievement check failed: {ex.Message}");
            return true;
        }
    }

    // ---- blacksmith: progression, not currency ------------------------------

    /// <summary>
    /// The press handler for Craft/Upgrade. Crafting a weapon that is neither
    /// owned nor craftable is refused while weapons or craft licences come from
    /// items. An owned weapon may be raised only below the granted cap; a
    /// negative cap means uncapped.
    /// </summary>
    private static bool BlockBlacksmithPress(CraftingScreenPanel __instance)
    {
        if (Granting || __instance == null)
        {
            return true;
        }
        // A missing config entry falls back to a cap of 1. The cap is read before the profile
        // check, but it is only used afterwards.
        int cap = Plugin.GrantedWeaponCap?.Value ?? 1;
        if (!OnAllowedProfile())
        {
            return true;
        }

        string weaponId;
        try
        {
            weaponId = __instance.CurrentSelectedWeapon?.Definition?.WeaponId;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: blacksmith selection failed: {ex.Message}");
            return true;
        }
        if (string.IsNullOrEmpty(weaponId))
        {
            return true;
        }
        PlayerProfile ownProfile = Global.PlayerProfile;
        if (ownProfile == null || ownProfile.WeaponsLevel == null)
        {
            return true;
        }
        // If OwnsWeapon fails, it reports true, so this crafting refusal is skipped and only the
        // cap check below applies.
        if (!OwnsWeapon(ownProfile, weaponId) && !GameState.CanCraft(weaponId))
        {
            // An unowned, non-craftable weapon is refused only while weapons or craft licences
            // come from items; otherwise the game's own rules decide.
            if (GameState.WeaponsFromItems || GameState.CraftLicences)
            {
                Note($"blacksmith crafting '{weaponId}' without its item or licence");
                return false;
            }
        }
        if (cap < 0)
        {
            return true; // uncapped: nothing is withheld
        }
        int currentLevel;
        try
        {
            // A level lookup that throws lets the press through.
            currentLevel = ownProfile.WeaponsLevel.GetWeaponLevelByWeaponId(weaponId);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: weapon level lookup failed: {ex.Message}");
            return true;
        }
        if (currentLevel <= 0)
        {
            return true; // unowned: the vanilla path does the crafting
        }
        // Worked example: with cap 3, a weapon at level 2 passes and can be raised to 3; at level
        // 3 the press is refused. With cap 1, any owned weapon is already at the ceiling.
        if (currentLevel < cap)
        {
            return true; // still below the granted ceiling
        }
        Note($"blacksmith press for '{weaponId}' at the cap (level {currentLevel} of {cap})");
        return false;
    }

    private static bool OwnsWeapon(PlayerProfile profile, string weaponId)
    {
        try
        {
            // Ids are compared case-insensitively, so "Sword" and "sword" count as the same
            // weapon.
            foreach (string owned in profile.UnlockedWeapons.UnlockedWeaponIds)
            {
                if (string.Equals(owned, weaponId, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: weapon ownership check failed: {ex.Message}");
            return true;
        }
        return false;
    }

    /// <summary>
    /// UpgradeWeaponLevel's cap: an owned weapon may not be raised to or past
    /// the granted cap; a negative cap means uncapped.
    /// </summary>
    private static bool BlockWeaponUpgrade(PlayerProfileWeaponsLevel __instance, string weaponId)
    {
        // Applies the same ceiling as the press handler to every call of UpgradeWeaponLevel, not
        // just the one that comes from the blacksmith button.
        if (Granting || __instance == null || string.IsNullOrEmpty(weaponId))
        {
            return true;
        }
        // In this method a negative cap returns before the profile check, while the press handler
        // checks the profile first; both orders give the same answer.
        int cap = Plugin.GrantedWeaponCap?.Value ?? 1;
        if (cap < 0)
        {
            return true;
        }
        if (!OnAllowedProfile())
        {
            return true;
        }
        int currentLevel;
        try
        {
            currentLevel = __instance.GetWeaponLevelByWeaponId(weaponId);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: weapon level lookup failed: {ex.Message}");
            return true;
        }
        // Level 0 or below means the weapon is unowned, so the call is left to the game.
        if (currentLevel <= 0)
        {
            return true; // an unowned weapon
        }
        // Worked example: with the default cap of 1, a weapon at level 1 fails 1 < 1 and is
        // refused, so it stays at level 1.
        if (currentLevel < cap)
        {
            return true;
        }
        Note($"blacksmith upgrade of '{weaponId}' past level {cap} (currently {currentLevel})");
        return false;
    }

    // ---- curse tiers --------------------------------------------------------

    private static bool BlockTierProgress(PlayerProfileAffixTierProgressionData __instance, float value)
    {
        // value is the new value passed to the Progression setter, bound by Harmony's parameter
        // name.
        if (Granting || __instance == null)
        {
            return true;
        }
        // Writes that lower or keep progress always pass; only increases can be dropped.
        if (value <= __instance.Progression)
        {
            return true;
        }
        if (!OnAllowedProfile())
        {
            return true;
        }
        // Increases are dropped only while a player entity exists, so writes made at other times
        // pass.
        if (!PlayerRefs.TryGet(out Entity _))
        {
            return true;
        }
        // The tier is cast to int for the log text only.
        Note($"curse tier {(int)__instance.Tier} progress ({__instance.Progression:0.00} -> {value:0.00})");
        return false;
    }

    // ---- maps: one item each ------------------------------------------------

    /// <summary>Whether <paramref name="item"/>'s map may open: the key must have
    /// arrived. The starting map is free and always open.</summary>
    private static bool MapIsOpen(MapItem item)
    {
        // With map gating off, or for a null item, every map counts as open. This also keeps the
        // callers below from reaching Note with a null item.
        if (!GameState.MapsFromItems || item == null)
        {
            return true;
        }
        string mapId;
        try
        {
            mapId = item.MapId;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: map id read failed: {ex.Message}");
            return true;
        }
        if (string.IsNullOrEmpty(mapId))
        {
            return true;
        }
        // The starting map is matched case-insensitively, and EnsureStartingMap is called on every
        // such check before the map is reported open.
        if (string.Equals(mapId, GameState.StartingMap, System.StringComparison.OrdinalIgnoreCase))
        {
            GameState.EnsureStartingMap();
            return true;
        }
        // Any other map opens only if its id is in GameState.GrantedMaps.
        return GameState.GrantedMaps.Contains(mapId);
    }

    private static bool BlockMapFight(MapSelectionSurvivorsScreenPanel __instance)
    {
        // Harmony binds __instance to the fight panel; runs started with gating off or while
        // Granting is set are not checked.
        if (Granting || !GameState.MapsFromItems || __instance == null)
        {
            return true;
        }
        MapItem item;
        try
        {
            item = __instance.LevelSelectionModule?.SelectedMapItem;
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: selected map read failed: {ex.Message}");
            return true;
        }
        if (item == null || MapIsOpen(item))
        {
            return true;
        }
        Note($"starting a run on map '{item.MapId}' before its item arrived");
        return false;
    }

    /// <summary>
    /// Returning false skips the game's own achievement check, so __result alone decides whether
    /// the map shows as unlocked.
    /// </summary>
    private static bool MapRequirementMet(MapItem __instance, ref bool __result)
    {
        if (Granting)
        {
            return true;
        }
        if (!GameState.MapsFromItems)
        {
            return true;
        }
        // The first consult is logged once, which shows that the getter is really being reached.
        if (!_mapGetterLogged)
        {
            _mapGetterLogged = true;
            Plugin.Logger?.LogInfo($"ItemGating: map lock getter is consulted (first: '{__instance?.MapId}')");
        }
        try
        {
            __result = MapIsOpen(__instance);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"ItemGating: map flag failed: {ex.Message}");
            // Returning true here lets the original getter compute the flag instead.
            return true;
        }
        return false;
    }

    private static bool BlockMapSelection(MapItem __instance)
    {
        if (Granting)
        {
            return true;
        }
        // A null __instance counts as open in MapIsOpen, so the Note below always has an item to
        // read MapId from.
        if (MapIsOpen(__instance))
        {
            return true;
        }
        Note($"opening map '{__instance.MapId}' before its item arrived");
        return false;
    }

    private static bool BlockMapPick(MapItem mapItem)
    {
        if (Granting)
        {
            return true;
        }
        // Like the select handler, a null mapItem passes through MapIsOpen as open before its
        // MapId is read.
        if (MapIsOpen(mapItem))
        {
            return true;
        }
        Note($"picking map '{mapItem.MapId}' before its item arrived");
        return false;
    }
}
