using System.Globalization;
using System.Text;

namespace SoulstoneAP;

/// <summary>
/// The mod's JSON builder: escaping, invariant number formatting and comma
/// placement. ToString() yields what has been written; callers keep objects and
/// arrays balanced.
/// </summary>
internal sealed class Json
{
    /// <summary>
    /// Only text is held here; nothing checks that objects and arrays are balanced.
    /// </summary>
    private readonly StringBuilder _sb = new StringBuilder();
    private bool _needComma;

    /// <summary>The canonical escaper: quotes, backslashes, the whitespace
    /// controls, and \uXXXX for every other control character. Null renders as
    /// the literal null.</summary>
    public static string Str(string value)
    {
        if (value == null)
        {
            return "null";
        }
        var sb = new StringBuilder(value.Length + 8);
        sb.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>Invariant-culture number text; NaN and infinities render as 0
    /// rather than the unquoted "NaN".</summary>
    public static string Num(float value)
    {
        // At most four decimals, rounded, with no trailing zeros. For example 2.0 gives "2" and
        // 1.23456 gives "1.2346".
        return float.IsNaN(value) || float.IsInfinity(value) ? "0" : value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Comma goes before every item except the first one after an opener or a Name.
    /// </summary>
    private void Comma()
    {
        if (_needComma)
        {
            _sb.Append(',');
        }
        _needComma = true;
    }

    /// <summary>
    /// Example: StartObject, Name("a"), Value(1), Name("b"), Value(2), EndObject gives
    /// {"a":1,"b":2}.
    /// </summary>
    public Json StartObject() { Comma(); _sb.Append('{'); _needComma = false; return this; }
    public Json EndObject() { _sb.Append('}'); _needComma = true; return this; }
    public Json StartArray() { Comma(); _sb.Append('['); _needComma = false; return this; }
    public Json EndArray() { _sb.Append(']'); _needComma = true; return this; }

    /// <summary>Writes the next member's key; the caller writes its value next.</summary>
    public Json Name(string name) { Comma(); _sb.Append(Str(name)).Append(':'); _needComma = false; return this; }

    /// <summary>Splices an already-rendered JSON value at the cursor.</summary>
    public Json Raw(string json) { Comma(); _sb.Append(json); _needComma = true; return this; }

    public Json Value(string value) => Raw(Str(value));
    public Json Value(int value) => Raw(value.ToString(CultureInfo.InvariantCulture));
    public Json Value(float value) => Raw(Num(value));
    public Json Value(bool value) => Raw(value ? "true" : "false");

    public override string ToString() => _sb.ToString();
}
