using UnityEngine;
using BepInEx.Logging;
using ECM2.Characters;

namespace SoulstoneAP;

/// <summary>
/// Stable access point for the player entity. Callers use this rather than searching for the
/// character themselves, so one place owns the lookup.
/// </summary>
internal static class PlayerRefs
{
    private static ManualLogSource? Log => Plugin.Logger;

    public static bool TryGet(out Entity? entity)
    {
        entity = null;
        try
        {
            // Scans the scene on every call. ControlEffects calls this every 0.3s.
            var player = Object.FindObjectOfType<PlayerCharacter>();
            if (player == null) return false;
            entity = player.Entity;
            // Succeeds only with a non-null entity. On any failure, entity is null and the result
            // is false.
            return entity != null;
        }
        catch (System.Exception e)
        {
            Log?.LogWarning("AP: could not read the player entity: " + e.Message);
            return false;
        }
    }
}
