using System;

namespace SoulstoneAP;

/// <summary>
/// The burdens a death-link choice offers (CursedChoice shows three at random). Most change the
/// player's stats; a NoStats power goes through the trap effect code instead.
/// </summary>
internal static class NegativePowers
{
    public sealed class Power
    {
        public readonly string Name;
        public readonly string Effect;
        public readonly bool NoStats;
        private readonly Action<Entity, EntityStats> _apply;

        public Power(string name, string effect, bool noStats, Action<Entity, EntityStats> apply)
        {
            Name = name;
            Effect = effect;
            NoStats = noStats;
            _apply = apply;
        }

        /// <summary>stats may be null for a NoStats power.</summary>
        public void Apply(Entity entity, EntityStats stats) => _apply(entity, stats);
    }

    public static readonly Power[] All =
    {
        new Power("Leaden Feet", "-20% movement speed", false, (e, s) => s.MoveSpeed *= 0.8f),
        new Power("Blunted Edge", "-20% damage", false, (e, s) => s.DamageMultiplier *= 0.8f),
        new Power("Heavy Arms", "-15% attack speed", false, (e, s) => s.AttackSpeed *= 0.85f),
        new Power("Cracked Armour", "-5 armour", false, (e, s) => s.Armor -= 5f),
        new Power("Short Reach", "-30% pickup range", false, (e, s) => s.PickupRange *= 0.7f),
        new Power("Clouded Eyes", "the centre of the screen is blurred", true, (e, s) => ScreenEffects.EnableCenterBlur()),
        new Power("Twisted Mind", "movement controls are inverted", true, (e, s) => ControlEffects.EnableInvertedControls()),
    };
}
