// Stand-in for the plugin loader's plugin attribute and its folder table.
using System;
using System.IO;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public static class Paths
{
    /// <summary>The game's folder; the host sets it before loading plugins.</summary>
    public static string GameRootPath { get; set; } = ".";
    public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
}
