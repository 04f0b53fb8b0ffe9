/*
 * Drives the in-game panel with clicks, keys and typing sent through the host. The panel appears
 * only once a save profile loads and toggles with F8. It masks the password, validates the slot
 * and server before connecting, saves the connect details to the bridge config, and switches tabs.
 * Further tests check that map and character badges open per-tile check lists, and that the
 * status, item feed and rune overlay follow the server.
 */
using System.IO;
using Xunit;

namespace Tests;

public class OverlayTests
{
    [Fact]
    public void ThePanelOpensAfterTheSaveLoadsTakesTypingAndConnects()
    {
        using var g = new Game(server: true);
        Assert.DoesNotContain("ConnectButtonLabel", g.Shows("[SoulstoneAP_Status]"));
        g.Profile(1);
        g.Shows("ConnectButtonLabel: Connect");
        // F8 hides the panel, and the wait lets the close finish before the status object is read;
        // a second F8 brings it back.
        Assert.DoesNotContain("ConnectButtonLabel", g.Shows("[SoulstoneAP_Status]", 20, "key F8", "wait 0.2"));
        g.Shows("ConnectButtonLabel: Connect", 20, "key F8");

        // Copies the slot field's default text into the password field, then clicks away so the
        // field shows its mask.
        g.Host.Send("click SlotField", "key LeftCtrl C", "click PasswordField", "key LeftCtrl V", "clickat 5 5");
        // Eight stars match the eight letters of Survivor, which is also why eight backspaces
        // empty the slot field.
        g.Shows("Text: ********\n");
        g.Host.Send("click SlotField");
        for (var i = 0; i < 8; i++) g.Host.Send("key Backspace");
        g.Shows("Error: Enter your slot name.", 20, "click ConnectButton");
        g.Host.Send("click SlotField", "type Survivor", "click ServerField", "type x");
        // Typing x appends to the server value and breaks the host:port form; one backspace
        // restores it.
        g.Shows("Error: Server must look like host:port (e.g. localhost:38281).", 20, "click ConnectButton");
        g.Host.Send("click ServerField", "key Backspace");
        g.Shows("ConnectButtonLabel: Disconnect", 20, "click ConnectButton");
        g.Server.Expect("recv Connect");
        // On connect, the password pasted from the slot field is written to the bridge config.
        Assert.Contains("Password = Survivor", File.ReadAllText(Path.Combine(g.Dir, "BepInEx", "config", "soulstone.ap.bridge.cfg")));

        Assert.Contains("[Soulstone Survivors Archipelago] AP: joined slot 1", g.Shows("LogText: [", 20, "click ConsoleTab"));
        g.Shows("LogText: nothing yet", 20, "click ChecksTab");
        g.Shows("Body: Global", 20, "click GlobalButton");
        Assert.DoesNotContain("ConnectButtonLabel", g.Shows("[SoulstoneAP_Status]", 20, "click CloseButton", "wait 0.2"));
    }

    [Fact]
    public void BadgesShowEachTilesChecksAndOpenItsList()
    {
        using var g = new Game(server: true);
        g.Profile(1);
        g.Host.Send("click ConnectButton");
        g.Host.Expect("AP: joined slot 1");
        g.Do("screen maps");
        g.Shows("Text: ! 0/3");
        // Two of the desert's three checks are doable now and one is blocked; the win below
        // completes one, giving 1/3.
        g.Shows("Body: Survivors Desert  0/3\\ndoable now (2)\\n  Clear Survivors Desert\\n  Desert Cleared\\nblocked (1)", 20, "click AP_Badge_Map_SurvivorsDesert");
        g.Do("select SurvivorsDesert");
        g.Do("fight");
        g.Do("win");
        g.Shows("Body: Survivors Desert  1/3");
        Assert.DoesNotContain("Body:", g.Shows("[SoulstoneAP_CheckList]", 20, "key Escape", "wait 0.2"));

        g.Do("screen characters");
        g.Shows("Text: ! 0/2");
        g.Shows("Body: Character: Seer  0/2", 20, "click AP_Badge_Char_Seer");
        Assert.DoesNotContain("Body:", g.Shows("[SoulstoneAP_CheckList]", 20, "click Button", "wait 0.2"));
        g.Do("screen cathedral");
        g.Shows("Text: ! 0/1");
    }

    [Fact]
    public void StatusFeedAndRuneOverlayFollowTheServer()
    {
        using var g = new Game(true, null, "Archipelago.AutoConnect = true", "Archipelago.SlotName = Late");
        g.Shows("State: not connected");
        g.Profile(1);
        // AutoConnect with slot name Late does not connect. Four backspaces clear Late so that
        // Survivor can be typed and the connect succeeds.
        g.Shows("State: connected", 20, "click SlotField", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "type Survivor", "click ConnectButton");
        g.Shows("Goal: 0/2 maps");
        g.Server.Send("send Rune: RuneOfFrost");
        g.Shows("FeedLine0: You received Of Frost (rune) (from Friend)");
        g.Do("screen skilltree");
        g.Shows("[SoulstoneAP_RuneOverlay]\nText: Of Frost");
        // Feed lines must drop off within seven seconds.
        System.Threading.Thread.Sleep(7000);
        Assert.DoesNotContain("FeedLine0", g.Shows("[SoulstoneAP_Feed]"));
    }
}
