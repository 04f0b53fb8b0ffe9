// Stand-in for the game's achievement collection: lookups, the completion route (which hands out
// a reward character) and the Update...Achievements checks that complete what the profile meets.
using System;
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;

public class AchievementCollectionSO : UnityEngine.ScriptableObject
{
    public List<AchievementDefinitionSO> AllAchievements = new List<AchievementDefinitionSO>();

    public AchievementDefinitionSO GetAchievementById(string id)
    {
        foreach (AchievementDefinitionSO a in AllAchievements)
            if (string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)) return a;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CompleteSpecificAchievement(string achievementId, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks)
    {
        AchievementDefinitionSO definition = GetAchievementById(achievementId);
        if (definition != null) Complete(definition, progression);
    }

    void Complete(AchievementDefinitionSO definition, PlayerProfileAchievementProgression progression)
    {
        if (definition.Disabled || progression.IsDone(definition.Id)) return;
        PlayerProfileAchievementData entry = progression.GetOrAdd(definition.Id);
        entry.Progression = 1f;
        entry.UnlockDateAsTicks = DateTime.UtcNow.Ticks;
        if (definition is AchievementUnlockCharacterSO reward) Global.PlayerProfile?.UnlockCharacter(reward.CharacterId);
    }

    public void UpdatePrestigeLevelWithCharacterAchievements(CharactersType character, int level, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks)
    {
        foreach (AchievementDefinitionSO a in AllAchievements)
            if (a.Level > 0 && a.LevelCharacter == character && level >= a.Level) Complete(a, progression);
    }

    public void UpdateReachPrestigeLevelWithMultipleCharactersAchievements(PlayerProfileUnlockedCharacters unlocked, PlayerProfileCharacterProgression characters, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks)
    {
        foreach (PlayerProfileCharacterProgressionData c in characters.Progress)
            UpdatePrestigeLevelWithCharacterAchievements(c.CharacterIdAsEnum, c.CharacterPrestigeLevel, progression, trackableUnlocks);
    }

    /// <summary>Won-match achievements, checked after every match.</summary>
    public void UpdateMatchResultAchievements(PlayerProfileGameStats stats, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks)
    {
        foreach (AchievementDefinitionSO a in AllAchievements)
        {
            if (!a.ForVictory) continue;
            foreach (MatchStats m in stats.AllStatsPerMatch)
                if (m.Result == MatchResult.Victory && (string.IsNullOrEmpty(a.VictoryMapId) || a.VictoryMapId == m.MapId))
                {
                    Complete(a, progression);
                    break;
                }
        }
    }

    // The catalog has no achievement of the kinds below, so these checks find nothing to complete.
    public void UpdateUnlockCharacterAchievements(PlayerProfileUnlockedCharacters unlocked, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks) { }
    public void UpdateUnlockCharacterCountAchievements(PlayerProfileUnlockedCharacters unlocked, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks) { }
    public void UpdateUnlockSkillTreeAchievements(PlayerProfileSkillTree skillTree, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks) { }
    public void UpdateCompleteCharacterSkillTreeCountAchievements(List<CharactersType> completed, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks) { }
    public void UpdateCraftWeaponAchievements(PlayerProfileUnlockedWeapons weapons, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks) { }
    public void UpdateCraftAllCharacterWeaponsAchievements(PlayerProfileUnlockedCharacters unlocked, PlayerProfileUnlockedWeapons weapons, PlayerProfileAchievementProgression progression, PlayerProfileTrackableUnlocks trackableUnlocks) { }
}
