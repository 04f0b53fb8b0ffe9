// Stand-in for the plugin loader's settings file (BepInEx.Configuration): a .cfg of [Section] / Key = value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    public string Section, Key, Description;
    public object DefaultValue;
    public abstract object BoxedValue { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    internal ConfigFile File;
    private T _value;
    /// <summary>Setting the value writes the file, as the loader's SaveOnConfigSet does.</summary>
    public T Value { get => _value; set { _value = value; File?.Save(); } }
    public override object BoxedValue => Value;
}

public class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string, string), string> _stored = new();
    private readonly List<ConfigEntryBase> _entries = new();

    /// <summary>Reads the values already in the file, if there is one.</summary>
    public ConfigFile(string configPath)
    {
        _path = configPath;
        if (!File.Exists(configPath)) return;
        var section = "";
        foreach (var raw in File.ReadAllLines(configPath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
            var eq = line.IndexOf('=');
            if (eq > 0) _stored[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    /// <summary>Creates the entry with the file's value if it has one, else the default, and saves the file.</summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
        if (_stored.TryGetValue((section, key), out var text))
            entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        // Binding the same section and key again adds a second entry here, so Save writes the key
        // twice, while the loader's Bind returns the entry already bound.
        _entries.Add(entry);
        entry.File = this;
        Save();
        return entry;
    }

    public void Save()
    {
        var sb = new StringBuilder();
        foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key))
        {
            sb.AppendLine($"[{group.Key}]");
            foreach (var e in group)
            {
                sb.AppendLine().AppendLine("## " + e.Description.Replace("\n", "\n## "));
                sb.AppendLine("# Setting type: " + e.DefaultValue.GetType().Name);
                sb.AppendLine("# Default value: " + Format(e.DefaultValue));
                sb.AppendLine(e.Key + " = " + Format(e.BoxedValue));
            }
            sb.AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        File.WriteAllText(_path, sb.ToString());
    }

    private static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
}
