using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace SoulstoneAP;

/// <summary>
/// Mirrors BepInEx log output into a buffer the panel's Console tab displays - the place to
/// watch the AP link diagnostics.
/// </summary>
internal sealed class ConsoleLog : ILogListener
{
    private const int MaxLines = 500;

    /// <summary>
    /// Shared by every listener instance. All reads and writes go through lock(Lines).
    /// </summary>
    private static readonly List<string> Lines = new();

    /// <summary>Bumped on every write, so the page can notice new lines without diffing text.</summary>
    public static int Version { get; private set; }

    /// <summary>The whole buffer as one string, newest last, for the console box.</summary>
    public static string Text
    {
        get
        {
            lock (Lines) return Lines.Count == 0 ? "" : string.Join("\n", Lines);
        }
    }

    /// <summary>Subscribes the buffer once; Plugin.Load calls it.</summary>
    public static void Install() => Logger.Listeners.Add(new ConsoleLog());

    public void Dispose() { }

    public LogLevel LogLevelFilter { get; set; } = LogLevel.All;

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        var message = eventArgs?.Data?.ToString();
        // Empty or null events add nothing and do not bump Version.
        if (string.IsNullOrEmpty(message)) return;
        var source = eventArgs!.Source?.SourceName ?? "BepInEx";
        lock (Lines)
        {
            // One BepInEx message can be multi-line; keep each line as its own row and drop
            // the carriage returns.
            foreach (var line in message.Split('\n'))
            {
                Lines.Add($"[{source}] {line.TrimEnd('\r')}");
                while (Lines.Count > MaxLines) Lines.RemoveAt(0);
            }
            // Bumped once per event, not once per line.
            Version++;
        }
    }
}
