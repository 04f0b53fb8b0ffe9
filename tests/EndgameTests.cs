/*
 * Exercises endgame checks through the text bridge and the game's own actions. A JSON spec loaded
 * with ENDGAME defines checks by map, curse, weapon, character, mode and tier, and every won run
 * is matched against them. SIM only reports a match, INJECT records one that INJECT clear can
 * remove, and CHECKS and the state's endgame list show which checks hold. The last test gets its
 * checks from the server and expects a win to reach it.
 */
using System;
using Xunit;

namespace Tests;

public class EndgameTests
{
    /// <summary>
    /// Check 1 needs the desert at curse 2, check 2 the desert with the Warden sword, check 3 the
    /// Seer; checks 4 to 6 hold only after the mode runs traced in the second test.
    /// </summary>
    const string Spec = "[{\"id\":1,\"name\":\"hard desert\",\"map\":\"SurvivorsDesert\",\"curse\":2},"
        + "{\"id\":2,\"map\":\"SurvivorsDesert\",\"weapon\":\"WeaponWarden-Sword\"},{\"id\":3,\"character\":\"Seer\"},"
        + "{\"id\":4,\"mode\":\"Endless\",\"endless\":5},{\"id\":5,\"ritual\":1,\"character\":\"Warden\"},{\"id\":6,\"sigil\":2,\"character\":\"Warden\"}]";

    /// <summary>
    /// Replies carrying JSON are unescaped before comparing; plain text replies are compared raw.
    /// </summary>
    static string Probe(Game g, string line) => Uri.UnescapeDataString(g.Bridge(line));

    [Fact]
    public void TheBridgeProbesAnswerWithAndWithoutAProfile()
    {
        using var g = new Game();
        // Before a profile loads, CHECKS reports profile false and an empty list.
        Assert.Equal("OK {\"profile\":false,\"checks\":[]}", Probe(g, "CHECKS"));
        Assert.Equal("OK loaded 6 endgame check(s)", g.Bridge("ENDGAME spec=" + Uri.EscapeDataString(Spec)));
        Assert.StartsWith("ERR ", g.Bridge("ENDGAME spec=%5Bbad"));
        Assert.Equal("ERR missing spec", g.Bridge("ENDGAME"));
        Assert.Equal("ERR missing map", g.Bridge("INJECT curse=1"));
        Assert.Equal("ERR missing or bad curse", g.Bridge("SIM map=SurvivorsDesert curse=x"));
        g.Profile(1);
        g.Do("screen maps");
        g.Do("select SurvivorsDesert");
        g.Do("fight");
        g.Do("win");
        // A default desert win holds check 2 but not 1 (no curse) or 3 (not the Seer); its name is
        // empty because the spec gives none.
        Assert.Contains("{\"id\":2,\"name\":\"\",\"holds\":true}", Probe(g, "CHECKS"));
        Assert.Contains("\"endgame\":[2]", g.State());
        // SIM reports without recording, so the state stays [2] until the INJECT below adds 3; new
        // lists the matched checks not already held.
        Assert.Equal("OK {\"profile\":true,\"verifies\":[1],\"new\":[1]}", Probe(g, "SIM map=SurvivorsDesert curse=2"));
        Assert.Equal("OK {\"profile\":true,\"verifies\":[3],\"new\":[3]}", Probe(g, "INJECT map=FrozenPeak curse=0 character=Seer"));
        Assert.Contains("\"endgame\":[2,3]", g.State());
        // The real win plus the injected match make 2.
        Assert.Contains("\"total\":2", Probe(g, "MATCHES count=5"));
        Assert.Equal("OK cleared 1 injected match(es)", g.Bridge("INJECT clear=1"));
        Assert.Contains("\"endgame\":[2]", g.State());
    }

    [Fact]
    public void ChecksHoldByCurseWeaponCharacterModeAndTier()
    {
        using var g = new Game();
        g.Profile(1);
        g.Bridge("ENDGAME spec=" + Uri.EscapeDataString(Spec));
        Assert.Contains("\"verifies\":[]", Probe(g, "SIM map=SurvivorsDesert curse=1 weapon=WeaponBrute-Club"));
        // The staff counts as the Seer's, so check 3 holds even at curse 1.
        Assert.Contains("\"verifies\":[3]", Probe(g, "SIM map=SurvivorsDesert curse=1 weapon=WeaponSeer-Staff"));
        // Curse is a minimum: 3 meets check 1's 2.
        Assert.Contains("\"verifies\":[1]", Probe(g, "SIM map=SurvivorsDesert curse=3 weapon=WeaponBrute-Club"));
        Assert.Contains("\"verifies\":[]", Probe(g, "SIM map=FrozenPeak curse=3 weapon=WeaponWarden-Sword"));
        Assert.Contains("\"verifies\":[2]", Probe(g, "SIM map=SurvivorsDesert curse=0 weapon=WeaponWarden-Sword"));

        g.Bridge("GRANT item=Mode:Endless");
        g.Bridge("GRANT item=Mode:Mastery");
        g.Bridge("GRANT item=Mode:Crusade");
        g.Do("screen maps");
        g.Do("select SurvivorsDesert");
        // Endless at level 4 adds nothing and at 5 adds check 4; Mastery adds 5; the first Crusade
        // win adds nothing, the second adds 6.
        foreach (var (mode, level, holds) in new[] { ("Endless", 4, "[2]"), ("Endless", 5, "[2,4]"), ("Mastery", 0, "[2,4,5]"), ("Crusade", 0, "[2,4,5]"), ("Crusade", 0, "[2,4,5,6]") })
        {
            Assert.StartsWith("run started", g.Do($"fight Warden WeaponWarden-Sword 0 {mode}"));
            Assert.StartsWith("won", g.Do($"win {level}"));
            Assert.Contains($"\"endgame\":{holds}", g.State());
        }
    }

    [Fact]
    public void AnEndgameRunIsReportedAsALocationCheck()
    {
        using var g = new Game(server: true);
        g.Profile(1);
        g.Host.Send("click ConnectButton");
        // The server supplies five endgame checks, so no spec is loaded here.
        g.Host.Expect("AP: joined slot 1 (2 slots), 39 items, 4 maps, 11 achievements, 5 endgame checks");
        g.Do("screen maps");
        g.Do("select SurvivorsDesert");
        Assert.StartsWith("run started", g.Do("fight Warden WeaponWarden-Sword 2"));
        g.Do("win");
        g.Server.Expect("5201]}");
        g.Shows("You completed 1 endgame check(s)");
    }
}
