namespace SoulstoneAP;

/// <summary>
/// Trap items and the bridge's EFFECT command: a trap name to the effect code. The seven screen
/// cues are ScreenEffects'; InvertedControls is ControlEffects'; Knockback pushes the player.
/// </summary>
internal static class Traps
{
    /// <summary>How long the Blind cue keeps the screen black, fade included.</summary>
    private const float BlindSeconds = 5f;

    /// <summary>Names compare ignoring case; an unknown name changes nothing.</summary>
    public static string Apply(string name, Entity? player)
    {
        switch ((name ?? "").Trim().ToLowerInvariant())
        {
            case "blurscreenfull": ScreenEffects.EnableFullBlur(); break;
            case "blurscreencenter": ScreenEffects.EnableCenterBlur(); break;
            case "colourblindd": ScreenEffects.EnableDeuteranopia(); break;
            case "colourblindt": ScreenEffects.EnableTritanopia(); break;
            case "blind": ScreenEffects.Blackout(BlindSeconds); break;
            case "halfbase": ScreenEffects.HalfBlack(); break;
            case "deepfried": ScreenEffects.EnableDeepFried(); break;
            case "invertedcontrols": ControlEffects.EnableInvertedControls(); break;
            case "knockback": return Knockback.Push(player, 22f);
            default:
                return $"ERR unknown trap '{name}' - use BlurScreenFull, BlurScreenCenter, ColourblindD, ColourblindT, "
                    + "Blind, HalfBase, DeepFried, InvertedControls or Knockback";
        }
        return $"OK {name} applied";
    }
}
