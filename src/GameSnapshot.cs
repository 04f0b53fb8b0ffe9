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

    internal sealed class MapState
    {
        public string Id;
        public float Completeness;
    }

    internal sealed class AchievementState
    {
        public string Id;
        public bool Done;
    }

    /// <summary>One match from the profile's per-match stats.</summary>
    internal sealed class MatchRecord
    {
        public string MapId;
        public string CharacterId;
        public string WeaponId;
        public int CurseLevel;
        public bool Victory;
        public int GameMode;
        public int EndlessLevel;
        public float EndlessCompletedPercent;
        public int EndlessType;
    }

    /// <summary>A character's ritual (mastery) or sigil (crusade) tier.</summary>
    internal sealed class TierProgress
    {
        public string CharacterId;
        public int Tier;
        public int DynamicLevel;
    }
}
