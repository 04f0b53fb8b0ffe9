// Stand-in for the game executable with the plugin loader: opens the game, loads the plugin, runs the frames
// and reads the player's actions from standard input, one a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace Host;

public static class Program
{
    /// <summary>Opens the game on DIR and loads the plugin as the loader does.</summary>
    public static BasePlugin Open(string dir)
    {
        GameActions.Boot(dir);
        Paths.GameRootPath = dir;

        // As the loader does: the [BepInPlugin] BasePlugin of the plugin assembly gets its log and config, then Load.
        var type = Assembly.Load("SoulstoneAP").GetTypes()
            .First(t => !t.IsAbstract && t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
        var meta = type.GetCustomAttribute<BepInPlugin>();
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        plugin.Log = new ManualLogSource(meta.Name);
        plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        plugin.Load();
        return plugin;
    }

    private static void Main(string[] args)
    {
        var at = Array.IndexOf(args, "--dir");
        var dir = Path.GetFullPath(at >= 0 && at + 1 < args.Length ? args[at + 1] : "game");
        Action<string> print = Console.WriteLine;

        var plugin = Open(dir);

        var lines = new ConcurrentQueue<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Enqueue(l); }) { IsBackground = true }.Start();

        var waitFrames = 0;
        var clock = Stopwatch.StartNew();
        while (true)
        {
            clock.Restart();
            UiActions.BeforeFrame();
            UnityEngine.HostLoop.Frame();
            if (waitFrames > 0) waitFrames--;
            else if (!UiActions.Busy && lines.TryDequeue(out var line) && (line = line.Trim()).Length > 0)
            {
                if (line.StartsWith("wait ") && double.TryParse(line[5..], NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                    waitFrames = (int)Math.Round(s * 60);
                else if (line == "quit") { plugin.Unload(); return; }
                else if (!UiActions.TryRun(line, print) && !GameActions.TryRun(line, print)) print("unknown action: " + line);
            }
            var rest = 1000 / 60 - (int)clock.ElapsedMilliseconds;
            if (rest > 0) Thread.Sleep(rest);
        }
    }
}
