using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using BepInEx.Logging;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>
/// The host's own code run inside the test process, joined to the server stand-in, so what a run
/// shows can be looked at: the effects' objects, the player, time and the log.
/// </summary>
public class RunTests : ILogListener
{
    /// <summary>
    /// This Game is used only for its directory and ports: start false keeps it from launching, and
    /// the static constructor starts just its server and opens the host on that directory.
    /// </summary>
    static readonly Game Ports = new Game(start: false);
    static readonly int Port = Ports.BridgePort;
    static readonly StringBuilder Log = new();

    static RunTests()
    {
        Ports.StartServer();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Ports.Dispose();
        File.WriteAllText(Path.Combine(Ports.Dir, "BepInEx", "config", "soulstone.ap.bridge.cfg"),
            $"[Bridge]\nPort = {Port}\n[Archipelago]\nServer = localhost:{Ports.ServerPort}\nAutoConnect = true\n");
        // Registering an instance routes every log event into Log, which Until and the assertions
        // search.
        BepInEx.Logging.Logger.Listeners.Add(new RunTests());
        Program.Open(Ports.Dir);
        Do("profile 1");
        // The constructor blocks until the slot is joined, so every test starts connected.
        Until("AP: joined slot 1");
    }

    public LogLevel LogLevelFilter => LogLevel.All;
    /// <summary>
    /// The lock keeps appends from concurrent log sources from interleaving.
    /// </summary>
    public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.AppendLine(e.Data?.ToString()); }
    public void Dispose() { }

    /// <summary>Runs frames until the log holds the text.</summary>
    static void Until(string text) => Until(() => Log.ToString(), text);

    /// <summary>Runs frames until the server stand-in has printed the text.</summary>
    static void ServerSaw(string text) => Until(() => Ports.Server.Output, text);

    static void Until(Func<string> output, string text)
    {
        var clock = Stopwatch.StartNew();
        // Polls between 0.05 s batches of frames and throws with the whole output once 20 s pass
        // without the text.
        while (!output().Contains(text))
        {
            if (clock.Elapsed.TotalSeconds > 20) throw new Xunit.Sdk.XunitException($"'{text}' not seen:\n{output()}");
            Frames(0.05);
        }
    }

    /// <summary>Back on the maps screen with a fresh run on the starting map.</summary>
    static void Fight()
    {
        Do("leave");
        Do("screen maps");
        Do("select SurvivorsDesert");
        Assert.StartsWith("run started", Do("fight"));
    }

    static void Frames(double seconds)
    {
        var clock = Stopwatch.StartNew();
        // Each pass runs pending UI actions, then one host frame, then sleeps about one 60 Hz
        // frame. The do-while runs at least one pass even for zero seconds.
        do { UiActions.BeforeFrame(); HostLoop.Frame(); Thread.Sleep(16); } while (clock.Elapsed.TotalSeconds < seconds);
    }

    static string Do(string line)
    {
        string reply = null;
        // The reply comes through the callback and may only arrive during the frames that follow,
        // so Do returns null if none came by then.
        GameActions.TryRun(line, s => reply = s);
        Frames(0.05);
        return reply;
    }

    /// <summary>A bridge request from another thread while this one runs the frames that answer it.</summary>
    static string Bridge(string line)
    {
        // The request runs on a pool thread because the host answers it during frames, which only
        // this thread runs. Waiting on the task without running frames would never finish.
        var ask = Task.Run(() =>
        {
            using var c = new TcpClient("127.0.0.1", Port);
            using var s = c.GetStream();
            new StreamWriter(s) { AutoFlush = true }.WriteLine(line);
            return new StreamReader(s).ReadLine();
        });
        while (!ask.IsCompleted) Frames(0.02);
        return ask.Result;
    }

    /// <summary>
    /// True when any UI graphic in the scene has that object name.
    /// </summary>
    static bool Shown(string name) => UnityEngine.Object.FindObjectsOfType<Graphic>().Any(g => g.gameObject.name == name);

    [Fact]
    public void TrapEffectsTakeHoldInARunAndAllClearWhenItEnds()
    {
        Do("leave");
        // With no run active, effects are refused outright.
        Assert.Equal("ERR no run active - start a run first", Bridge("EFFECT name=Blind"));
        Fight();
        var start = GameRun.Player.Entity.transform.position;
        // HalfBase shows either LeftBlack or RightBlack, which the assertion below allows for.
        foreach (var trap in new[] { "BlurScreenFull", "BlurScreenCenter", "ColourblindD", "ColourblindT", "Blind", "HalfBase", "DeepFried", "InvertedControls" })
            Assert.Equal($"OK {trap} applied", Bridge("EFFECT name=" + trap));
        Assert.Equal("OK pushed the player 22 units", Bridge("EFFECT name=Knockback"));
        Assert.StartsWith("ERR unknown trap 'Nope'", Bridge("EFFECT name=Nope"));
        Frames(0.2);

        var moved = GameRun.Player.Entity.transform.position - start;
        // Only the x and z components are measured, so the push must be 22 units on the ground
        // plane, to two decimals.
        Assert.Equal(22.0, Math.Sqrt(moved.x * moved.x + moved.z * moved.z), 2);
        Assert.True(Shown("FullScreenBlur") && Shown("Blackout") && (Shown("LeftBlack") || Shown("RightBlack")));
        var camera = Camera.main;
        // Screen traps render the camera into a texture with post-processing on, and the volume at
        // full weight holds ChannelMixer and Bloom.
        Assert.NotNull(camera.targetTexture);
        Assert.True(camera.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing);
        var volume = UnityEngine.Object.FindObjectOfType<Volume>();
        Assert.Equal(1f, volume.weight);
        Assert.Contains(volume.profile.components, c => c is ChannelMixer);
        Assert.Contains(volume.profile.components, c => c is Bloom);
        InputManager.Movement = new Vector2(1f, 0.5f);
        // InvertedControls negates both axes of the movement input.
        Assert.Equal(new Vector2(-1f, -0.5f), InputManager.GetMovementValue());

        Do("leave");
        // The 1.8 s of frames lets clearing effects finish. Afterwards graphics, camera, volume
        // and input must all be back to normal.
        Frames(1.8);
        Assert.False(Shown("FullScreenBlur") || Shown("Blackout") || Shown("LeftBlack") || Shown("RightBlack"));
        Assert.Null(camera.targetTexture);
        Assert.Equal(0f, volume.weight);
        Assert.False(camera.GetComponent<UniversalAdditionalCameraData>().renderPostProcessing);
        Assert.Equal(new Vector2(1f, 0.5f), InputManager.GetMovementValue());
    }

    [Fact]
    public void TrapItemsFireInARunAndAreDroppedOutsideOne()
    {
        Do("leave");
        Frames(1.5);
        // A trap with no run active is logged and dropped, not held for the next run.
        Ports.Server.Send("send Trap: HalfBase");
        Until("AP: trap 'HalfBase' arrived with no run active - ignored");
        Fight();
        Ports.Server.Send("send Trap: Blind");
        Until("' -> OK Blind applied");
        Frames(0.1);
        Assert.True(Shown("Blackout"));
        // Only Blind's blackout shows; the side bars come from HalfBase.
        Assert.False(Shown("LeftBlack") || Shown("RightBlack"));
        // The feed chimes the low trap tone (0.22 s), then the higher one (0.14 s) for progression.
        var audio = UnityEngine.Object.FindObjectOfType<AudioSource>();
        // 9702 and 6174 samples are 0.22 s and 0.14 s at 44,100 samples a second.
        Assert.Equal(9702, audio.LastOneShot.samples);
        Frames(0.5);
        Ports.Server.Send("send Map: AshenCrypt");
        Until("-> Map:AshenCrypt");
        Assert.Equal(6174, audio.LastOneShot.samples);
    }

    [Fact]
    public void DeathLinksGoOutOnDeathAndComeInAsTheCursedChoice()
    {
        Fight();
        Do("die");
        ServerSaw("recv Bounce {\"cmd\":\"Bounce\",\"tags\":[\"DeathLink\"]");
        Fight();
        Frames(1.5);
        var stats = GameRun.Player.Entity._stats;
        // Two death links queue two deaths. Each one pauses the run on a three-way cursed choice,
        // and the counter text counts down.
        Ports.Server.Send("bounce DeathLink", "bounce DeathLink");
        Until("AP: death link -> OK");
        Frames(0.3);
        var texts = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text).ToList();
        Assert.Contains("You died!", texts);
        Assert.Contains("1 of 2 deaths", texts);
        var choices = Choices();
        Assert.Equal(3, choices.Distinct().Count());
        // Time scale stays 0 while a choice is open, and returns to 1 only after the last one.
        Assert.Equal(0f, Time.timeScale);
        Assert.True(UnityEngine.Object.FindObjectOfType<PausePanelManager>().IsPaused);

        UiActions.TryRun("click " + choices[0], _ => { });
        Frames(0.2);
        Assert.Contains("1 of 1 death", UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Select(t => t.text));
        Assert.Equal(0f, Time.timeScale);
        UiActions.TryRun("click " + Choices()[0], _ => { });
        Frames(0.2);
        Assert.Empty(Choices());
        Assert.Equal(1f, Time.timeScale);
        Assert.False(UnityEngine.Object.FindObjectOfType<PausePanelManager>().IsPaused);
        // Substring(7) strips the seven-letter Choice_ prefix to leave the power's name.
        Assert.Contains("AP: cursed power chosen: " + choices[0].Substring(7), Log.ToString());
        // Stats captured before the links are compared with a fresh EntityStats. Any cursed power
        // passes: a stat change, the centre blur or inverted movement.
        var fresh = new EntityStats();
        InputManager.Movement = new Vector2(1f, 0f);
        Assert.True(stats.MoveSpeed != fresh.MoveSpeed || stats.DamageMultiplier != fresh.DamageMultiplier || stats.AttackSpeed != fresh.AttackSpeed
            || stats.Armor != fresh.Armor || stats.PickupRange != fresh.PickupRange || Shown("CenterBlur") || InputManager.GetMovementValue().x < 0f);
        InputManager.Movement = Vector2.zero;
    }

    static System.Collections.Generic.List<string> Choices() =>
        UnityEngine.Object.FindObjectsOfType<Button>().Select(b => b.gameObject.name).Where(n => n.StartsWith("Choice_")).ToList();

    [Fact]
    public void KnockbackLinksGoOutOnAHitAndPushThePlayerWhenTheyComeIn()
    {
        Fight();
        Do("hit 10");
        // A hit of 10 sends a KnockbackLink bounce; an incoming one pushes the player 22 units,
        // like the Knockback effect.
        ServerSaw("\"tags\":[\"KnockbackLink\"]");
        var start = GameRun.Player.Entity.transform.position;
        Ports.Server.Send("bounce KnockbackLink");
        Until("AP: knockback link -> OK pushed the player 22 units");
        var moved = GameRun.Player.Entity.transform.position - start;
        Assert.Equal(22.0, Math.Sqrt(moved.x * moved.x + moved.z * moved.z), 2);
    }

    [Fact]
    public void TheWheelOverThePanelLogScrollsBackThroughIt()
    {
        Do("leave");
        // Twelve grants fill the log past its viewport, and it starts scrolled to the bottom, at
        // 0.
        for (var i = 0; i < 12; i++) Ports.Server.Send("send 500 Minor Soulstones");
        Until("OK granted 500 MinorSoulstones");
        Frames(1);
        var scroll = UnityEngine.Object.FindObjectsOfType<ScrollRect>().First(s => s.gameObject.name == "LogViewport");
        Assert.Equal(0f, scroll.verticalNormalizedPosition, 2);
        var view = scroll.viewport;
        var centre = view.TransformPoint(view.rect.center);
        UnityEngine.InputSystem.Mouse.current.MoveTo(new Vector2(centre.x, centre.y));
        // Three notches up over the viewport centre must scroll back above 0.1.
        UnityEngine.InputSystem.Mouse.current.Wheel(3);
        Frames(0.5);
        Assert.True(scroll.verticalNormalizedPosition > 0.1f, scroll.verticalNormalizedPosition.ToString());

        // The check list takes every notch (90 a notch), not only those on its quarter-second ticks.
        UiActions.TryRun("click GlobalButton", _ => { });
        Frames(0.5);
        var list = UnityEngine.Object.FindObjectsOfType<ScrollRect>().First(s => s.gameObject.name == "Viewport");
        centre = list.viewport.TransformPoint(list.viewport.rect.center);
        UnityEngine.InputSystem.Mouse.current.MoveTo(new Vector2(centre.x, centre.y));
        // At 90 a notch, two notches give 180, below the 250 asserted. Four notches 0.02 s apart
        // all fall within one quarter-second tick.
        for (var i = 0; i < 4; i++) { UnityEngine.InputSystem.Mouse.current.Wheel(-1); Frames(0.02); }
        Assert.True(list.velocity.y > 250f, list.velocity.y.ToString());
    }
}
