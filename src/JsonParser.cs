using System.Collections.Generic;
using System.Text.Json;

namespace SoulstoneAP;

/// <summary>
/// Reads JSON into plain values: Dictionary&lt;string, object&gt; for objects, List&lt;object&gt;
/// for arrays, string, long (whole numbers) or double, bool and null. The As/Get helpers answer
/// the fallback (or null) when a value is missing or of another type.
/// </summary>
internal static class JsonParser
{
    /// <summary>Throws JsonException on malformed text.</summary>
    public static object Parse(string text)
    {
        using var doc = JsonDocument.Parse(text);
        return Read(doc.RootElement);
    }

    private static object Read(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new Dictionary<string, object>();
                // A repeated key keeps the last value.
                foreach (var p in e.EnumerateObject()) obj[p.Name] = Read(p.Value);
                return obj;
            case JsonValueKind.Array:
                var list = new List<object>();
                foreach (var v in e.EnumerateArray()) list.Add(Read(v));
                return list;
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.Number: return e.TryGetInt64(out var l) ? l : e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    public static Dictionary<string, object> AsObject(object value) => value as Dictionary<string, object>;
    public static List<object> AsArray(object value) => value as List<object>;
    public static string AsString(object value) => value as string;

    /// <summary>Whole numbers as they are; a fractional number is truncated.</summary>
    public static int AsInt(object value, int fallback)
    {
        if (value is long l) return (int)l;
        if (value is double d) return (int)d;
        return fallback;
    }

    public static string GetString(Dictionary<string, object> obj, string key, string fallback)
        => obj != null && obj.TryGetValue(key, out var v) && v is string s ? s : fallback;

    public static int GetInt(Dictionary<string, object> obj, string key, int fallback)
        => obj != null && obj.TryGetValue(key, out var v) ? AsInt(v, fallback) : fallback;

    public static bool GetBool(Dictionary<string, object> obj, string key, bool fallback)
        => obj != null && obj.TryGetValue(key, out var v) && v is bool b ? b : fallback;
}
