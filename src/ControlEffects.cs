using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneAP;

/// <summary>
/// Curses that live entirely above the normal gameplay systems. Movement input is the one layer
/// every locomotion/camera/animation consumer trusts; patching the player does not necessarily
/// survive a re-entity.
/// </summary>
internal sealed class ControlEffects : MonoBehaviour
{
    private const string HarmonyId = "soulstone.ap.controls";

    private static ControlEffects? _instance;

    private bool _inverted;
    private bool _seenPlayer;
    private float _runGoneAt;
    private float _nextRunCheck;

    private static ManualLogSource? Log => Plugin.Logger;

    public static bool Inverted => _instance != null && _instance._inverted;

    private void Awake()
    {
        // Only the most recent instance drives Inverted. OnDestroy clears it only if it is still
        // that instance.
        _instance = this;
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public static void Apply()
    {
        try
        {
            // A missing method is turned into an exception so it reaches the same warning.
            // Movement is then never patched, and Inverted changes nothing.
            var target = AccessTools.Method(typeof(InputManager), nameof(InputManager.GetMovementValue))
                ?? throw new MissingMemberException("InputManager.GetMovementValue");
            new Harmony(HarmonyId).Patch(
                original: target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ControlEffects), nameof(InvertMovement))));
            Log?.LogInfo("ControlEffects: movement input hook installed");
        }
        catch (Exception e)
        {
            Log?.LogWarning("ControlEffects: could not hook movement input: " + e.Message);
        }
    }

    public static void EnableInvertedControls()
    {
        if (_instance == null)
        {
            Log?.LogWarning("ControlEffects: inverted controls have no live effect component");
            return;
        }
        _instance._inverted = true;
        // Marked as seen so auto-clearing can start even before LateUpdate has observed a live
        // player.
        _instance._seenPlayer = true;
    }

    /// <summary>
    /// Harmony postfix: __result is the value GetMovementValue returns. Both axes are negated, so
    /// (0.5, -1) becomes (-0.5, 1).
    /// </summary>
    private static void InvertMovement(ref Vector2 __result)
    {
        if (!Inverted) return;
        __result.x = -__result.x;
        __result.y = -__result.y;
    }

    // Inversion clears itself when a real run object goes away, covering ordinary quit/menu paths
    // without resetting when the level system creates the next fresh character.
    private void LateUpdate()
    {
        // Unscaled time keeps the 0.3s checks running while timeScale is 0, for example under the
        // curse prompt.
        if (Time.unscaledTime < _nextRunCheck) return;
        _nextRunCheck = Time.unscaledTime + 0.3f;
        if (PlayerRefs.TryGet(out var player) && player != null
            && player._health != null && !player._health.HasBeenKilled && player._health.CurrentHealth > 0f)
        {
            _seenPlayer = true;
            _runGoneAt = 0f;
            return;
        }
        // Nothing to clear until a live player has been seen at least once.
        if (!_seenPlayer) return;
        // A missing or dead player must last more than 1s across checks, about four 0.3s checks,
        // before inversion clears. A death therefore ends it too.
        if (_runGoneAt <= 0f) _runGoneAt = Time.unscaledTime;
        else if (Time.unscaledTime - _runGoneAt > 1f) Clear();
    }

    private void Clear()
    {
        _inverted = false;
        _seenPlayer = false;
        _runGoneAt = 0f;
    }
}
