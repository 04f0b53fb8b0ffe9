/*
 * Drives the plugin's text bridge end to end: each test starts a Game, picks a save profile where
 * grants need one, sends one-line commands such as "GRANT item=Kind:Value", and checks the reply
 * text. Effects are then checked in three places: the JSON from State, the plugin's config file
 * under BepInEx/config, and the host's output. The tests cover the reply for every item kind, the
 * refusals that guard grants (no profile, the wrong profile, malformed items, grants switched
 * off), the map and material commands, and grants kept across a Restart.
 */
using System.IO;
using Xunit;

namespace Tests;

public class BridgeTests
{
    [Fact]
    public void HostLoadsThePluginAndTheBridgeAnswers()
    {
        // Disposed when the method returns, so each test works on a Game instance of its own.
        using var g = new Game();
        var cfg = File.ReadAllText(Path.Combine(g.Dir, "BepInEx", "config", "soulstone.ap.bridge.cfg"));
        Assert.Contains("IgnoreWeaponLevelRequirements = true", cfg);
        // The config file is expected to hold the same port that the test then uses for its bridge
        // requests.
        Assert.Contains($"Port = {g.BridgePort}", cfg);
        Assert.Contains("ItemGating: characters can only be unlocked by items", g.Host.Output);
        Assert.Equal("OK pong", g.Bridge("PING"));
        // The command word is upper-cased in the error ("foo" becomes "FOO"), and its arguments
        // are not echoed.
        Assert.Equal("ERR unknown command FOO", g.Bridge("foo bar=1"));
        Assert.Equal("ERR empty request", g.Bridge("  "));
    }

    [Fact]
    public void GrantsOfEachKindLandOnTheAllowedProfile()
    {
        using var g = new Game();
        g.Profile(1);
        // The CATALOG reply is URL-escaped, so it is unescaped before the JSON fragment is
        // searched for.
        Assert.Contains("\"id\":\"Wisp\"", g.Bridge("CATALOG") is var c ? System.Uri.UnescapeDataString(c) : "");
        Assert.StartsWith("OK unlocked character Seer", g.Bridge("GRANT item=Char:Seer"));
        // Kind and id match regardless of case, so "char:seer" finds the Seer unlocked just above
        // and echoes the id as sent.
        Assert.StartsWith("OK already unlocked seer", g.Bridge("GRANT item=char:seer"));
        Assert.StartsWith("OK unlocked weapon WeaponSeer-Staff", g.Bridge("GRANT item=Weapon:WeaponSeer-Staff"));
        Assert.StartsWith("OK crafting licence Seer", g.Bridge("GRANT item=Craft:Seer"));
        Assert.StartsWith("OK unlocked map FrozenPeak", g.Bridge("GRANT item=Map:FrozenPeak"));
        Assert.StartsWith("OK unlocked curse tier 2", g.Bridge("GRANT item=Curse:2"));
        Assert.StartsWith("OK ", g.Bridge("GRANT item=Resource:20"));
        Assert.StartsWith("OK weapon upgrades allowed to +3", g.Bridge("GRANT item=WeaponCap:3"));
        Assert.StartsWith("OK unlocked Challenges", g.Bridge("GRANT item=Mode:Challenges"));
        Assert.StartsWith("OK unlocked rune RuneOfFire", g.Bridge("GRANT item=Rune:RuneOfFire"));
        Assert.StartsWith("OK granted 500", g.Bridge("GRANT item=Souls:500"));
        // A cap of -1 followed by 4 still leaves -1 in the config, so the later grant of 4 must
        // not replace it.
        g.Bridge("GRANT item=WeaponCap:-1");
        g.Bridge("GRANT item=WeaponCap:4");
        Assert.Contains("GrantedWeaponCap = -1", File.ReadAllText(Path.Combine(g.Dir, "BepInEx", "config", "soulstone.ap.bridge.cfg")));
        var state = g.State();
        // The starting Warden and its sword come first, and granted entries follow in grant order.
        Assert.Contains("\"characters\":[\"Warden\",\"Seer\"]", state);
        Assert.Contains("\"weapons\":[\"WeaponWarden-Sword\",\"WeaponSeer-Staff\"]", state);
        // The map is expected to list curse tiers 1 and 2, each with progress 1, matching the
        // Curse:2 grant above.
        Assert.Contains("{\"id\":\"FrozenPeak\",\"normal\":0,\"affixes\":[],\"tiers\":[{\"tier\":1,\"progress\":1},{\"tier\":2,\"progress\":1}]}", state);
        // A Mode grant shows up as a finished "Unlock" achievement named after the mode.
        Assert.Contains("{\"id\":\"UnlockChallenges\",\"progress\":1,\"done\":true}", state);
        Assert.Contains("\"runes\":[\"RuneOfFire\"]", state);
    }

    [Fact]
    public void GrantsAreRefusedWithoutTheAllowedProfileOrWhenMalformed()
    {
        using (var g = new Game())
        {
            // Before any profile is picked, grants are refused and the reply names slot 1, the
            // only allowed slot.
            Assert.StartsWith("ERR no save slot selected yet - pick save slot 1", g.Bridge("GRANT item=Char:Seer"));
            Assert.Contains("\"ok\":false", g.State());
            g.Profile(2);
            Assert.Equal("ERR profile 2 is active but only profile 1 may be used", g.Bridge("GRANT item=Char:Seer"));
            g.Profile(1);
            Assert.Equal("ERR missing item", g.Bridge("GRANT"));
            Assert.Equal("ERR malformed item 'Seer'", g.Bridge("GRANT item=Seer"));
            // The unknown kind is echoed in lower case ("Zap" becomes "zap").
            Assert.Equal("ERR unknown item kind 'zap'", g.Bridge("GRANT item=Zap:1"));
            Assert.Equal("ERR unknown character 'Nobody'", g.Bridge("GRANT item=Char:Nobody"));
            // Tier 0 is rejected because tiers start at 1.
            Assert.Equal("ERR bad curse tier '0'", g.Bridge("GRANT item=Curse:0"));
            Assert.Equal("ERR bad weapon cap 'x'", g.Bridge("GRANT item=WeaponCap:x"));
            Assert.Equal("ERR unknown game mode 'Golf'", g.Bridge("GRANT item=Mode:Golf"));
        }
        // The config argument sets a key in the config file, here turning grants off.
        using (var g = new Game(config: "Safety.EnableGrants = false"))
        {
            g.Profile(1);
            Assert.Equal("ERR grants are disabled in the config", g.Bridge("GRANT item=Char:Seer"));
        }
    }

    [Fact]
    public void MaterialsPrestigeAndMapCommands()
    {
        using var g = new Game();
        g.Profile(1);
        Assert.Equal("OK added 5 to 1 material(s)", g.Bridge("MATERIALS item=CommonSilver n=5"));
        // With no item and no n, MATERIALS adds 100 to each of 3 materials.
        Assert.Equal("OK added 100 to 3 material(s)", g.Bridge("MATERIALS"));
        Assert.StartsWith("ERR unknown material 'Gold'", g.Bridge("MATERIALS item=Gold"));
        Assert.Contains("\"requirements\"", System.Uri.UnescapeDataString(g.Bridge("PRESTIGE")));
        g.Bridge("GRANT item=Map:FrozenPeak");
        Assert.Equal("OK set 1 map(s) to 100% completeness", g.Bridge("MAPFULL map=FrozenPeak"));
        // A second MAPFULL finds nothing left to do, so the command can be repeated without
        // effect.
        Assert.Equal("OK nothing to complete", g.Bridge("MAPFULL map=FrozenPeak"));
        // The map name matches regardless of case.
        Assert.Equal("OK removed 1 map(s): FrozenPeak", g.Bridge("MAPRESET map=frozenpeak"));
        Assert.Equal("OK nothing to remove", g.Bridge("MAPRESET map=FrozenPeak"));
    }

    [Fact]
    public void AGrantSurvivesARestart()
    {
        using var g = new Game();
        g.Profile(1);
        g.Bridge("GRANT item=Char:Brute");
        g.Bridge("GRANT item=Curse:2");
        g.Restart();
        // The profile is picked again after the restart before State is read.
        g.Profile(1);
        Assert.Contains("\"characters\":[\"Warden\",\"Brute\"]", g.State());
        Assert.Contains("GrantedCurseTier = 2", File.ReadAllText(Path.Combine(g.Dir, "BepInEx", "config", "soulstone.ap.bridge.cfg")));
    }
}
