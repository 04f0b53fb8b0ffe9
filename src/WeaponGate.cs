using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SoulstoneAP;

/// <summary>
/// Lets a weapon the allowed profile already owns be crafted and levelled at the blacksmith
/// without the character-level achievement that normally gates it. Weapons the save does not own
/// keep their requirement. If the patch does not land, a warning is logged and the vanilla
/// requirement stands.
/// </summary>
internal static class WeaponGate
{
    private const string HarmonyId = "soulstone.ap.weapongate";

    /// <summary>Each bypassed weapon is logged once.</summary>
    private static readonly HashSet<string> Logged = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>When disabled, nothing is patched.</summary>
    public static void Apply(ConfigEntry<bool> enabled)
    {
        ManualLogSource log = Plugin.Logger;
        if (!enabled.Value)
        {
            log.LogInfo("WeaponGate: weapons keep their level requirements at the blacksmith");
            return;
        }
        try
        {
            System.Reflection.MethodInfo method = AccessTools.Method(typeof(WeaponDefinition), nameof(WeaponDefinition.AreRequirementsMet));
            if (method == null)
            {
                throw new System.MissingMemberException("WeaponDefinition.AreRequirementsMet");
            }
            new Harmony(HarmonyId).Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(WeaponGate), nameof(OwnedWeaponPasses))));
            log.LogInfo("WeaponGate: owned weapons skip their level requirement at the blacksmith");
        }
        catch (System.Exception ex)
        {
            log.LogWarning($"WeaponGate: could not patch the weapon requirement check ({ex.GetType().Name}: {ex.Message}) - the requirement stands");
        }
    }

    /// <summary>
    /// Postfix: a failed requirement is turned into a pass when the profile is the allowed one and
    /// it owns the weapon. Any failure leaves the game's answer.
    /// </summary>
    private static void OwnedWeaponPasses(WeaponDefinition __instance, PlayerProfile profile, ref bool __result)
    {
        if (__result || __instance == null || profile == null)
        {
            return;
        }
        try
        {
            if (profile.Index != Plugin.AllowedProfile.Value)
            {
                return;
            }
            foreach (string owned in profile.UnlockedWeapons.UnlockedWeaponIds)
            {
                if (string.Equals(owned, __instance.WeaponId, System.StringComparison.OrdinalIgnoreCase))
                {
                    __result = true;
                    if (Logged.Add(__instance.WeaponId))
                    {
                        Plugin.Logger?.LogInfo($"WeaponGate: '{__instance.WeaponId}' is owned - its level requirement is skipped");
                    }
                    return;
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogDebug($"WeaponGate: ownership check failed: {ex.Message}");
        }
    }
}
