/*
 * Converts recursively between System.Text.Json nodes and YamlDotNet representation nodes in both
 * directions, walking objects/mappings and arrays/sequences and turning leaf values into scalars.
 * Both directions share one inference routine, Infer, backed by static read-only token sets:
 * YAML→JSON uses it to type plain scalars, and JSON→YAML uses it through NeedsQuoting to
 * double-quote any string that a later YAML read would type as null, bool or number. Quoted,
 * literal and folded YAML scalars are always read back as strings, which is what makes that
 * quoting round-trip.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Invariant-culture YAML ↔︎ <see cref="JsonNode"/> conversion. Numbers,
/// booleans and nulls are typed via YAML inference so a bare
/// <c>8080</c> stays numeric rather than silently becoming a quoted string.
/// Conversion to YAML quotes only when the emitter cannot represent the
/// scalar safely as plain, keeping <c>false</c>/<c>null</c>/<c>8080</c> typed
/// and leaving ordinary <c>dotnet</c> / <c>./start.sh</c> text unquoted.
/// </summary>
internal static class YamlJsonBridge
{
    // --- JSON → YAML ---------------------------------------------------------

    public static YamlNode JsonToYaml(JsonNode? node)
    {
        // A missing JSON value becomes a plain "null" token, which Infer maps back to null on the
        // return trip.
        switch (node)
        {
            case null:
                return Plain("null");
            case JsonObject obj:
                {
                    var map = new YamlMappingNode();
                    // Keys get their own style check, so a key such as "8080" or "true" is emitted
                    // double-quoted; the YAML→JSON side reads key text regardless of style.
                    foreach (var (key, child) in obj)
                        map.Add(new YamlScalarNode(key) { Style = KeyStyle(key) }, JsonToYaml(child));
                    return map;
                }
            case JsonArray arr:
                {
                    var seq = new YamlSequenceNode();
                    foreach (var child in arr)
                        seq.Add(JsonToYaml(child));
                    return seq;
                }
            case JsonValue val:
                return ValueToYaml(val);
            default:
                return new YamlScalarNode(node.ToJsonString());
        }
    }

    private static YamlNode ValueToYaml(JsonValue val)
    {
        // Values backed by parsed JSON expose a JsonElement; values built from CLR primitives fail
        // this probe and fall through to the typed checks below.
        if (val.TryGetValue<JsonElement>(out var element))
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return StringScalar(element.GetString() ?? string.Empty);
                case JsonValueKind.Number:
                    // Raw JSON text is kept for numbers, so a number written as 1.50 in the JSON
                    // stays 1.50 in the YAML.
                    return new YamlScalarNode(element.GetRawText()) { Style = ScalarStyle.Plain };
                case JsonValueKind.True:
                    return new YamlScalarNode("true") { Style = ScalarStyle.Plain };
                case JsonValueKind.False:
                    return new YamlScalarNode("false") { Style = ScalarStyle.Plain };
                case JsonValueKind.Null:
                    return new YamlScalarNode("null") { Style = ScalarStyle.Plain };
            }
        }
        // String is probed before the numeric types, and long before double, so integral values
        // stay exact; double uses the "R" format in invariant culture, e.g. 0.1 is written as
        // "0.1" with a dot whatever the machine culture.
        if (val.TryGetValue<string>(out var str))
            return StringScalar(str);
        if (val.TryGetValue<bool>(out var b))
            return new YamlScalarNode(b ? "true" : "false") { Style = ScalarStyle.Plain };
        if (val.TryGetValue<long>(out var l))
            return new YamlScalarNode(l.ToString(CultureInfo.InvariantCulture)) { Style = ScalarStyle.Plain };
        if (val.TryGetValue<double>(out var d))
            return new YamlScalarNode(d.ToString("R", CultureInfo.InvariantCulture)) { Style = ScalarStyle.Plain };
        // Numeric kinds not caught by the long or double probes are emitted with their JSON text.
        if (val.GetValueKind() == JsonValueKind.Number)
            return Plain(val.ToJsonString());
        return StringScalar(val.ToString());
    }

    /// <summary>Plain scalar when safe, else double-quoted.</summary>
    internal static YamlScalarNode StringScalar(string s)
        => new(s) { Style = NeedsQuoting(s) ? ScalarStyle.DoubleQuoted : ScalarStyle.Plain };

    /// <summary>Plain scalar writer for tokens YAML already knows (null/true/false/numbers).</summary>
    internal static YamlScalarNode Plain(string raw) => new(raw) { Style = ScalarStyle.Plain };

    /// <summary>Mapping keys plain when they need no escaping, else double-quoted.</summary>
    private static ScalarStyle KeyStyle(string key)
        => NeedsQuoting(key) ? ScalarStyle.DoubleQuoted : ScalarStyle.Plain;

    /// <summary>
    /// True when bare/plain YAML output could mis-round-trip or drift: the
    /// string would read back as a non-string type, carry structure or
    /// leading/trailing spaces, or contain a sequence YamlDotNet won't
    /// preserve on a Plain re-parse (comment/mapping separators,
    /// newline/tab).
    /// </summary>
    private static bool NeedsQuoting(string s)
    {
        // Empty must be quoted: a Plain empty scalar parses as null.
        if (s.Length == 0)
            return true;
        // Strings such as "8080", "true", "~" or "NULL" would be read back as a number, bool or
        // null, so they are quoted.
        if (Infer(s) != ScalarKind.String)
            return true;
        if (s != s.Trim())
            return true;
        if (s.IndexOfAny(['\n', '\r', '\t']) >= 0)
            return true;
        const string flowOrReservedLeaders = "-?:,[]{}#&*!|>'\"%@`";
        // These characters at the start would be read as YAML indicators (sequence, key, alias,
        // anchor, tag, comment, block scalar, directive), e.g. "-x" or "#tag".
        if (flowOrReservedLeaders.IndexOf(s[0]) >= 0)
            return true;
        // ": " inside a plain scalar would start a mapping and " #" a comment; a trailing ':'
        // likewise reads as a key.
        if (s.Contains(": ", StringComparison.Ordinal) ||
            s.Contains(" #", StringComparison.Ordinal))
            return true;
        if (s.EndsWith(':'))
            return true;
        return false;
    }

    // --- YAML → JSON ---------------------------------------------------------

    public static JsonNode? YamlToJson(YamlNode node)
    {
        switch (node)
        {
            case YamlMappingNode map:
                {
                    var obj = new JsonObject();
                    foreach (var (k, v) in map.Children)
                    {
                        // Non-scalar keys fall back to their ToString text, and the indexer
                        // assignment means a repeated key keeps the last value.
                        var key = k is YamlScalarNode ks ? ks.Value ?? string.Empty : k.ToString();
                        obj[key] = YamlToJson(v);
                    }
                    return obj;
                }
            case YamlSequenceNode seq:
                {
                    var arr = new JsonArray();
                    foreach (var child in seq.Children)
                        arr.Add(YamlToJson(child));
                    return arr;
                }
            case YamlScalarNode scalar:
                return ScalarToJson(scalar);
            default:
                return JsonValue.Create(node.ToString());
        }
    }

    private static JsonNode? ScalarToJson(YamlScalarNode scalar)
    {
        // A scalar with no value is treated as empty text, which a plain scalar then infers as
        // null.
        var value = scalar.Value ?? string.Empty;

        // Quoted scalars are strings even if they look like numbers/booleans.
        if (scalar.Style is ScalarStyle.SingleQuoted or ScalarStyle.DoubleQuoted
            or ScalarStyle.Literal or ScalarStyle.Folded)
            return JsonValue.Create(value);

        // Example: plain "8080" becomes long 8080, "1e3" becomes double 1000, "0x1F" stays a
        // string because IsInteger rejects 'x'. For Bool, Infer has already matched a true or
        // false token, so TrueTokens membership gives the value.
        return Infer(value) switch
        {
            ScalarKind.Null => null,
            ScalarKind.Bool => JsonValue.Create(TrueTokens.Contains(value)),
            ScalarKind.Long => JsonValue.Create(long.Parse(value, CultureInfo.InvariantCulture)),
            ScalarKind.Double => JsonValue.Create(double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture)),
            _ => JsonValue.Create(value),
        };
    }

    private static ScalarKind Infer(string value)
    {
        // Checks run in this order: null, bool, long, double, then string. Because NullTokens
        // holds "", an empty plain scalar is null.
        if (NullTokens.Contains(value))
            return ScalarKind.Null;
        if (TrueTokens.Contains(value) || FalseTokens.Contains(value))
            return ScalarKind.Bool;
        // The digit scan comes first so that long.TryParse sees only sign and digits. A run like
        // "12345678901234567890" overflows long, is then rejected by IsDecimal (no dot or
        // exponent) and stays a string.
        if (IsInteger(value) && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
            return ScalarKind.Long;
        if (IsDecimal(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return ScalarKind.Double;
        return ScalarKind.String;
    }

    private static bool IsInteger(string s)
    {
        // An optional leading sign is skipped; an empty string or a lone "+" or "-" returns false.
        var i = s.Length > 0 && (s[0] == '+' || s[0] == '-') ? 1 : 0;
        if (i >= s.Length)
            return false;
        for (var k = i; k < s.Length; k++)
            if (!char.IsAsciiDigit(s[k])) return false;
        return true;
    }

    private static bool IsDecimal(string s)
    {
        // The scan allows at most one dot, and none after the exponent. An exponent needs a digit
        // before it, and a sign is accepted only right after E/e, e.g. "1.5e-3" and ".5" pass.
        var dot = false;
        var exp = false;
        var digit = false;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (char.IsAsciiDigit(c)) digit = true;
            else if (c == '.') { if (dot || exp) return false; dot = true; }
            else if (c == 'E' || c == 'e')
            {
                if (exp || !digit) return false;
                exp = true;
            }
            else if (c == '+' || c == '-')
            {
                if (i == 0 || (s[i - 1] != 'E' && s[i - 1] != 'e')) return false;
            }
            else return false;
        }
        // "1e" passes this scan, but double.TryParse in Infer rejects it, so it stays a string.
        return digit && (dot || exp);
    }

    private enum ScalarKind { Null, Bool, Long, Double, String }

    /// <summary>
    /// Ordinal matching means only these exact spellings count; "tRue" or "nULL" stay strings.
    /// </summary>
    private static readonly HashSet<string> NullTokens = new(StringComparer.Ordinal) { "", "~", "null", "Null", "NULL" };
    private static readonly HashSet<string> TrueTokens = new(StringComparer.Ordinal) { "true", "True", "TRUE" };
    private static readonly HashSet<string> FalseTokens = new(StringComparer.Ordinal) { "false", "False", "FALSE" };
}
