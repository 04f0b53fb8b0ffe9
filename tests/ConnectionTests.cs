/*
 * Tests the plugin's server connection against a scripted server: each Game can start that server,
 * take a seed file and add config lines. The host is driven by clicks and keys on the panel and by
 * in-game commands, and the panel text is read back with Shows. Items sent by the server are
 * checked through the host's output and State; location checks sent by the plugin are checked
 * through the server's output. The tests follow items that are held until the allowed profile is
 * active, items not granted twice after reconnects, items replayed when the seed changes, and map
 * clears reported only when their map item is held.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests;

public class ConnectionTests
{
    /// <summary>
    /// A config line that makes the plugin connect by itself; tests without it connect through the
    /// panel's button.
    /// </summary>
    const string Auto = "Archipelago.AutoConnect = true";

    [Fact]
    public void ConnectsThroughThePanelAndDisconnects()
    {
        using var g = new Game(server: true);
        g.Profile(1);
        g.Shows("ConnectButtonLabel: Connect");
        // Edits the slot field with keys; the Connect message must then still carry the name
        // Survivor.
        g.Host.Send("click SlotField", "key Backspace", "key Backspace", "type or", "key Space");
        g.Shows("Text: Survivor");
        g.Shows("State: connected", 20, "click ConnectButton");
        g.Server.Expect("recv Connect");
        Assert.Contains("\"name\":\"Survivor\"", g.Server.Output);
        // The same button toggles, so its label reads Disconnect once connected and the next click
        // disconnects.
        g.Shows("ConnectButtonLabel: Disconnect");
        g.Shows("State: not connected", 20, "click ConnectButton");
    }

    [Fact]
    public void AnUnknownSlotIsRefused()
    {
        // Arguments in order: start the server, use the default seed, then config lines that
        // override the slot name.
        using var g = new Game(true, null, "Archipelago.SlotName = Nobody", Auto);
        g.Profile(1);
        g.Shows("Status: Refused: InvalidSlot");
    }

    [Fact]
    public void WithNoServerTheRetryCountsDown()
    {
        using var g = new Game(config: Auto);
        g.Profile(1);
        g.Shows("State: retry in ");
        g.Shows("Status: Disconnected - retrying in 5s");
    }

    [Fact]
    public void ReceivedItemsApplyOnceAcrossReconnectsAndANewSeedReplaysThem()
    {
        using var g = new Game(true, null, Auto);
        g.Profile(1);
        g.Host.Expect("AP: joined slot 1");
        // Items are numbered from 0 in arrival order: "Curse Tier 1" is item 1 and becomes
        // Curse:1, and "Weapon Upgrades +2" is item 3 and becomes WeaponCap:2.
        g.Server.Send("send Character: Seer", "send Curse Tier 1", "send Mode: Endless", "send Weapon Upgrades +2");
        g.Host.Expect("AP: item 1 -> Curse:1 (OK");
        g.Host.Expect("AP: item 3 -> WeaponCap:2 (OK weapon upgrades allowed to +2)");
        var state = g.State();
        Assert.Contains("\"characters\":[\"Warden\",\"Seer\"]", state);
        Assert.Contains("{\"id\":\"UnlockEndless\",\"progress\":1,\"done\":true}", state);

        g.Restart();
        g.Profile(1);
        // After the restart the server replays all 4 items, and every one is recognised as already
        // applied, so nothing is granted twice.
        g.Host.Expect("4 item(s) replayed, 4 already applied");
        Assert.DoesNotContain("granted character Seer", g.Host.Output);

        g.Server.Send("quit");
        var seed = Path.Combine(g.Dir, "seed2.json");
        // Copies the default seed with a new seed name and turns the Wisp item into the unknown
        // character Nobody.
        File.WriteAllText(seed, File.ReadAllText(Path.Combine(Game.Root, "stubs", "Server", "seed.json")).Replace("StandIn1", "StandIn2")
            .Replace("\"value\": \"Wisp\"", "\"value\": \"Nobody\""));
        g.StartServer(seed);
        g.Server.Send("send Character: Brute");
        // The changed seed name gives a new key (seed name, slot name, slot number), so the 4
        // items counted under the old key are replayed.
        g.Host.Expect("new seed 'StandIn2|Survivor|1' - replaying all 4 previously counted item(s)", 0, 30);
        g.Host.Expect("AP: item 0 -> Char:Brute");

        // An item held while a later one lands is asked for again after a restart.
        g.Server.Send("send Character: Wisp", "send Character: Seer");
        g.Host.Expect("-> Char:Seer (OK");
        g.Restart();
        g.Profile(1);
        g.Host.Expect("AP: holding Char:Nobody (ERR unknown character");
    }

    [Fact]
    public void GrantsWaitForTheAllowedProfileAndAreRetried()
    {
        using var g = new Game(true, null, Auto);
        g.Host.Expect("AP: joined slot 1");
        g.Server.Send("send Character: Wisp", "send Map: FrozenPeak");
        // Items that arrive before a save slot is picked are held, then retried once profile 1 is
        // chosen.
        g.Host.Expect("AP: holding Map:FrozenPeak (ERR no save slot selected yet");
        g.Profile(1);
        g.Host.Expect("AP: (retried) Map:FrozenPeak -> OK unlocked map FrozenPeak");
        Assert.Contains("\"characters\":[\"Warden\",\"Wisp\"]", g.State());
        g.Do("screen maps");
        g.Do("select FrozenPeak");
        g.Do("fight");
        g.Do("win");
        // Clearing FrozenPeak with its map item held reports location 5002.
        g.Server.Expect("\"locations\":[5002,");
        g.Do("title");
        g.Server.Send("send 500 Minor Soulstones");
        // Back at the title screen the soulstone grant is held rather than applied.
        g.Host.Expect("AP: holding Souls:500");
        g.Shows("State: not connected", 20, "click ConnectButton");
        g.Profile(1);
        // The mark is passed to the expects below, so the lines they look for must come after this
        // reconnect click.
        var mark = g.Host.Mark;
        g.Host.Send("click ConnectButton");
        g.Host.Expect("-> Souls:500 (OK", mark);
        g.Host.Expect("profile saved after item grants", mark);
        // The retried grant is written to the profile's save file.
        Assert.Contains("\"MinorSoulstones\": 500,", File.ReadAllText(Path.Combine(g.Dir, "saves", "profile1.json")));
    }

    [Fact]
    public void ClearedMapsAchievementsAndGoalProgressAreReported()
    {
        using var g = new Game(true, null, Auto);
        g.Profile(1);
        g.Host.Expect("AP: joined slot 1");
        g.Do("screen maps");
        g.Do("select SurvivorsDesert");
        g.Do("fight");
        g.Do("win");
        // Without its map item the clear still reports 5110 and 5111, but the map's own check 5001
        // is kept back.
        g.Server.Expect("recv LocationChecks {\"cmd\":\"LocationChecks\",\"locations\":[5110,5111]}");
        g.Host.Expect("cleared SurvivorsDesert without its map item - check 5001 not sent");
        g.Server.Send("send Map: SurvivorsDesert");
        // Once the map item arrives, the kept-back check 5001 is sent.
        g.Server.Expect("\"locations\":[5001]");
        // Location 5001 holds Map: FrozenPeak in this seed, as the hint in the chat test shows, so
        // sending it brings that item back.
        g.Host.Expect("-> Map:FrozenPeak (OK");
        g.Do("select FrozenPeak");
        g.Do("fight");
        g.Do("win");
        g.Server.Expect("\"locations\":[5002]");
        g.Shows("Goal: 1/2 maps");

        // A seed with no map items and no maps_default leaves maps ungated: a cleared map is reported.
        var seed = Path.Combine(g.Dir, "nomaps.json");
        // Drops every map item line and the maps_default line, then removes the comma that the
        // dropped line leaves after weapons_default so the JSON still parses.
        File.WriteAllText(seed, string.Join("\n", File.ReadAllLines(Path.Combine(Game.Root, "stubs", "Server", "seed.json"))
            .Where(l => !l.Contains("\"kind\": \"map\"") && !l.Contains("maps_default"))).Replace("\"weapons_default\": false,", "\"weapons_default\": false"));
        using var free = new Game(true, seed, Auto);
        free.Profile(1);
        free.Host.Expect("AP: joined slot 1");
        free.Do("screen maps");
        free.Do("select SurvivorsDesert");
        free.Do("fight");
        free.Do("win");
        // With maps ungated, 5001 is reported at once together with 5110 and 5111.
        free.Server.Expect("\"locations\":[5001,5110,5111]");
    }

    [Fact]
    public void OtherPlayersTrafficAndTheChatButtonsReachThePanelLog()
    {
        using var g = new Game(true, null, Auto);
        g.Profile(1);
        g.Host.Expect("AP: joined slot 1");
        // The server reports another player's find and goal; the chat buttons then send "!hint"
        // and "!release".
        g.Server.Send("found 2 3 Hookshot", "goal 2");
        g.Host.Send("click ChatHint", "click ChatRelease");
        g.Server.Expect("recv Say {\"cmd\":\"Say\",\"text\":\"!release\"}");
        var shown = g.Shows("Survivor: !release");
        // The host output is given as the failure message so a miss shows what was printed.
        Assert.True(shown.Contains("> !hint"), g.Host.Output);
        Assert.Contains("Friend found Hookshot for player 3", shown);
        Assert.Contains("Friend completed their goal", shown);
        Assert.Contains("Hint: Map: FrozenPeak for you at Clear SurvivorsDesert", shown);
        Assert.Contains("> !hint", shown);
    }
}
