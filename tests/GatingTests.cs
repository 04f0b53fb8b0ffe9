/*
 * Checks that with the plugin loaded, the game's own unlock routes are refused: buying characters,
 * completing gated achievements, buying gated runes, crafting past the weapon cap and selecting
 * locked maps. Bridge GRANT items open the same things. Config lines passed to Game switch the
 * curse-tier and weapon gates to their other behaviour.
 */
using Xunit;

namespace Tests;

public class GatingTests
{
    [Fact]
    public void TheGamesOwnRoutesAreRefusedWhileThePluginsGrantsPass()
    {
        using var g = new Game();
        g.Profile(1);
        g.Do("screen characters");
        Assert.Equal("refused: Seer was not sold", g.Do("buy Seer"));
        Assert.StartsWith("OK unlocked character Seer", g.Bridge("GRANT item=Char:Seer"));
        // Once granted, the Seer counts as owned, so the shop refuses for that reason instead.
        Assert.Equal("Seer already owned", g.Do("buy Seer"));

        Assert.Equal("refused: UnlockWisp was not completed", g.Do("achieve UnlockWisp"));
        Assert.Equal("refused: UnlockChallenges was not completed", g.Do("achieve UnlockChallenges"));
        // Achievements outside the gated set still complete normally.
        Assert.Equal("achieved FirstVictory", g.Do("achieve FirstVictory"));

        g.Do("screen skilltree");
        Assert.Equal("refused: RuneOfFire was not bought", g.Do("rune RuneOfFire"));
        // Only some runes are gated; WardenVitality can still be bought while RuneOfFire needs its
        // grant.
        Assert.StartsWith("bought WardenVitality", g.Do("rune WardenVitality"));
        Assert.StartsWith("OK unlocked rune RuneOfFire", g.Bridge("GRANT item=Rune:RuneOfFire"));

        g.Do("screen blacksmith");
        // Crafting stops at the granted level, here 1. WeaponCap:2 allows exactly one upgrade,
        // after which the sword is refused again; the club is refused as well.
        Assert.Equal("refused: the blacksmith did not work WeaponWarden-Sword (level 1)", g.Do("craft WeaponWarden-Sword"));
        g.Bridge("GRANT item=WeaponCap:2");
        Assert.Equal("upgraded WeaponWarden-Sword to level 2", g.Do("craft WeaponWarden-Sword"));
        Assert.StartsWith("refused", g.Do("craft WeaponWarden-Sword"));
        Assert.StartsWith("refused", g.Do("craft WeaponBrute-Club"));

        g.Do("screen maps");
        Assert.Equal("refused: FrozenPeak stays locked", g.Do("select FrozenPeak"));
        Assert.Equal("selected SurvivorsDesert", g.Do("select SurvivorsDesert"));
        g.Bridge("GRANT item=Map:FrozenPeak");
        Assert.Equal("selected FrozenPeak", g.Do("select FrozenPeak"));
        Assert.StartsWith("run started", g.Do("fight"));
    }

    [Fact]
    public void CurseTierProgressIsDroppedInARunAndTheGuardClearsTiersAboveTheGrant()
    {
        using (var g = new Game())
        {
            g.Profile(1);
            g.Do("screen maps");
            g.Do("select SurvivorsDesert");
            Assert.StartsWith("run started", g.Do("fight Warden WeaponWarden-Sword 2"));
            g.Do("win");
            // With default gating, a curse-2 win leaves tier 1 at progress 0, so tier progress
            // made in the run is not kept.
            Assert.Contains("{\"id\":\"SurvivorsDesert\",\"normal\":1,\"affixes\":[],\"tiers\":[{\"tier\":1,\"progress\":0}]}", g.State());
        }
        using (var g = new Game(config: new[] { "Gating.ItemOnlyUnlocks = false", "Gating.GrantedCurseTier = 1" }))
        {
            g.Profile(1);
            g.Do("screen maps");
            g.Do("select SurvivorsDesert");
            foreach (var curse in new[] { 2, 4, 6 })
            {
                Assert.StartsWith("run started", g.Do($"fight Warden WeaponWarden-Sword {curse}"));
                Assert.StartsWith("won", g.Do("win"));
            }
            // Wins at curses 2, 4 and 6 earn tier progress. The guard then removes the single
            // entry above tier 2, which leaves tiers 1 and 2 at progress 1 and tier 3 at 0.
            g.Host.Expect("cleared 1 curse tier entry above tier 2");
            Assert.Contains("\"tiers\":[{\"tier\":1,\"progress\":1},{\"tier\":2,\"progress\":1},{\"tier\":3,\"progress\":0}]", g.State());
        }
    }

    [Fact]
    public void WeaponGateLetsAnOwnedWeaponPastItsLevelRequirement()
    {
        // With this cap setting a granted weapon can be crafted and upgraded past its level
        // requirement, while an ungranted one still names the achievement it needs.
        using var g = new Game(config: "Gating.GrantedWeaponCap = -1");
        g.Profile(1);
        g.Bridge("GRANT item=Weapon:WeaponWarden-Axe");
        g.Do("screen blacksmith");
        Assert.Equal("crafted WeaponWarden-Axe", g.Do("craft WeaponWarden-Axe"));
        Assert.Equal("upgraded WeaponWarden-Axe to level 2", g.Do("craft WeaponWarden-Axe"));
        Assert.Equal("refused: WeaponSeer-Staff needs achievement SeerLevel5", g.Do("craft WeaponSeer-Staff"));
    }
}
