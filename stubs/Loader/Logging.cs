// Stand-in for the plugin loader's logging (BepInEx.Logging): log sources raise each message to the listeners.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

public sealed class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
    public object Data { get; }
    public LogLevel Level { get; }
    public ManualLogSource Source { get; }
}

public interface ILogListener : IDisposable
{
    LogLevel LogLevelFilter { get; }
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public static class Logger
{
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
}

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }

    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);

    private void Log(LogLevel level, object data)
    {
        var args = new LogEventArgs(data, level, this);
        // Any source reaches the listeners here, registered or not; in BepInEx a source made with
        // new logs nothing until it is added to Logger.Sources.
        foreach (var listener in Logger.Listeners)
            if ((listener.LogLevelFilter & level) != 0) listener.LogEvent(this, args);
    }
}

/// <summary>Prints each message to standard output as [Level:Source] message.</summary>
public sealed class ConsoleLogListener : ILogListener
{
    /// <summary>
    /// Fixed here; BepInEx takes its console listener's filter from configuration.
    /// </summary>
    public LogLevel LogLevelFilter => LogLevel.All;
    public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine($"[{eventArgs.Level}:{eventArgs.Source.SourceName}] {eventArgs.Data}");
    public void Dispose() { }
}
