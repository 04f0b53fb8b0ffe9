using UnityEngine;

namespace SoulstoneAP;

/// <summary>
/// Knockback link and trap: moves the player by the given distance in a random direction on the
/// ground plane (x/z), the way a hit from an unseen source would.
/// </summary>
internal static class Knockback
{
    public static string Push(Entity? player, float force)
    {
        if (player == null) return "ERR no live player";
        float angle = Random.value * 2f * Mathf.PI;
        var t = player.transform;
        t.position = t.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * force;
        return $"OK pushed the player {force:0.#} units";
    }
}
