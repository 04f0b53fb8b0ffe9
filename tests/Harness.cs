using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tests;

/// <summary>A child process (the host or the server stand-in) driven through its standard streams.</summary>
public sealed class Proc : IDisposable
{
    readonly Process _p;
    readonly List<string> _lines = new();

    public Proc(string dll, string args, string dir)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {args}")
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, UseShellExecute = false
        };
        _p = Process.Start(psi);
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    public int Mark { get { lock (_lines) return _lines.Count; } }
    public string Output { get { lock (_lines) return string.Join("\n", _lines); } }
    public string Since(int mark) { lock (_lines) return string.Join("\n", _lines.Skip(mark)); }

    public void Send(params string[] lines)
    {
        foreach (var l in lines) _p.StandardInput.WriteLine(l);
        _p.StandardInput.Flush();
    }

    /// <summary>Waits until the output since <paramref name="mark"/> holds the text; fails with the output otherwise.</summary>
    public string Expect(string text, int mark = 0, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            var s = Since(mark);
            if (s.Contains(text)) return s;
            Thread.Sleep(50);
        }
        throw new Xunit.Sdk.XunitException($"'{text}' not seen; output:\n{Output}");
    }

    public void Dispose()
    {
        try { if (!_p.HasExited) _p.Kill(true); } catch { }
        _p.WaitForExit(5000);
        _p.Dispose();
    }
}

/// <summary>The host with the plugin loaded, in a fresh game folder, optionally with a server stand-in.</summary>
public sealed class Game : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "hosttest-" + Guid.NewGuid().ToString("N"));
    public readonly int BridgePort, ServerPort;
    public Proc Host, Server;

    public static string Root
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "Program.sln"))) d = d.Parent;
            return d.FullName;
        }
    }

    /// <summary>Extra config lines go under their [Section] headers, e.g. "Archipelago.AutoConnect = true".</summary>
    public Game(bool server = false, string seed = null, params string[] config) : this(true, server, seed, config) { }

    /// <summary>With start false only the folder, its settings and the ports are made.</summary>
    public Game(bool start, bool server = false, string seed = null, params string[] config)
    {
        // Both listeners stay open until both ports are known, so the two differ.
        var a = new TcpListener(IPAddress.Loopback, 0);
        var b = new TcpListener(IPAddress.Loopback, 0);
        a.Start();
        b.Start();
        BridgePort = ((IPEndPoint)a.LocalEndpoint).Port;
        ServerPort = ((IPEndPoint)b.LocalEndpoint).Port;
        a.Stop();
        b.Stop();
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        var sections = new Dictionary<string, List<string>>
        {
            ["Bridge"] = new() { $"Port = {BridgePort}" },
            ["Archipelago"] = new() { $"Server = localhost:{ServerPort}" },
        };
        foreach (var c in config)
        {
            var dot = c.IndexOf('.');
            var sec = c.Substring(0, dot);
            if (!sections.ContainsKey(sec)) sections[sec] = new();
            sections[sec].Add(c.Substring(dot + 1));
        }
        File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "soulstone.ap.bridge.cfg"),
            string.Concat(sections.Select(s => $"[{s.Key}]\n{string.Join("\n", s.Value)}\n\n")));
        if (server) StartServer(seed);
        if (!start) return;
        Host = new Proc("Host.dll", $"--dir \"{Dir}\"", Dir);
        Host.Expect("panel ready");
    }

    /// <summary>Runs one host action and returns the line it prints (log lines aside).</summary>
    public string Do(string line)
    {
        var mark = Host.Mark;
        Host.Send(line);
        var until = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < until)
        {
            var reply = Host.Since(mark).Split('\n').FirstOrDefault(l => l.Length > 0 && l[0] != '[');
            if (reply != null) return reply;
            Thread.Sleep(20);
        }
        throw new Xunit.Sdk.XunitException($"no reply to '{line}'; output:\n{Host.Output}");
    }

    /// <summary>Picks a save slot and waits until the game has it.</summary>
    public void Profile(int slot)
    {
        var mark = Host.Mark;
        Host.Send($"profile {slot}");
        Host.Expect($"profile {slot} ", mark);
    }

    /// <summary>Quits the host and starts it again on the same folder.</summary>
    public void Restart()
    {
        Host.Send("quit");
        Host.Dispose();
        Host = new Proc("Host.dll", $"--dir \"{Dir}\"", Dir);
        Host.Expect("panel ready");
    }

    public void StartServer(string seed = null)
    {
        seed ??= Path.Combine(Root, "stubs", "Server", "seed.json");
        Server = new Proc("Server.dll", $"--port {ServerPort} --seed \"{seed}\"", Dir);
        Thread.Sleep(300);
    }

    /// <summary>Sends the lines, then `show` until the shown text holds <paramref name="text"/>.</summary>
    public string Shows(string text, int seconds = 20, params string[] lines)
    {
        Host.Send(lines);
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            var mark = Host.Mark;
            Host.Send("show");
            Thread.Sleep(250);
            // Log lines are left out: only what the canvases show counts.
            var s = string.Join("\n", Host.Since(mark).Split('\n').Where(l => !Regex.IsMatch(l, @"^\[(Info|Warning|Error|Debug):")));
            if (s.Contains(text)) return s;
        }
        throw new Xunit.Sdk.XunitException($"'{text}' not shown; output:\n{Host.Output}");
    }

    /// <summary>One request line on the loopback bridge, one reply line back.</summary>
    public string Bridge(string line)
    {
        using var c = new TcpClient("127.0.0.1", BridgePort);
        using var s = c.GetStream();
        var w = new StreamWriter(s) { AutoFlush = true };
        w.WriteLine(line);
        return new StreamReader(s).ReadLine();
    }

    public string State() => Uri.UnescapeDataString(Bridge("STATE").Substring(3));

    public void Dispose()
    {
        Host?.Dispose();
        Server?.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
