using System.Collections.Generic;

namespace SoulstoneAP
{
    /// <summary>
    /// Collected game progress: maps, achievements, matches, ritual and sigil tiers.
    /// </summary>
    internal sealed class GameSnapshot
    {
        /// <summary>
        /// The readonly fields keep the same list objects. Contents are changed in place.
        /// </summary>
        public readonly List<MapState> Maps = new List<MapState>();
        public readonly List<AchievementState> Achievements = new List<AchievementState>();
        public readonly List<MatchRecord> Matches = new List<MatchRecord>();
        public readonly List<TierProgress> Rituals = new List<TierProgress>();
        public readonly List<TierProgress> Sigils = new List<TierProgress>();
    }
}
