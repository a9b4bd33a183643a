using System.Text.Json.Nodes;

namespace ElvaVik.Core;

/// <summary>
/// Small helpers for reading JSON responses that don't have a guaranteed
/// schema. Modeled so a missing key is an empty/null result rather than an
/// exception.
/// </summary>
public static class Json
{
    public static JsonObject? Obj(this JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonObject n ? n : null;

    /// <summary>
    /// An empty array is returned in place of null, so callers can iterate without a check.
    /// </summary>
    public static JsonArray Arr(this JsonNode? node, string key) =>
        node is JsonObject o && o[key] is JsonArray a ? a : [];

    public static string? Str(this JsonNode? node, string key)
    {
        if (node is not JsonObject o || o[key] is not JsonValue v) return null;
        // A non-string value comes back as its JSON text, so 42 yields "42" and true yields
        // "true".
        return v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
    }

    public static bool Bool(this JsonNode? node, string key)
    {
        if (node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var b))
            return b;
        return false;
    }

    /// <summary>A JSON boolean, or null when the key is absent or not a boolean.</summary>
    public static bool? BoolOrNull(this JsonNode? node, string key)
    {
        if (node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var b))
            return b;
        return null;
    }

    public static int? Int(this JsonNode? node, string key)
    {
        if (node is not JsonObject o || o[key] is not JsonValue v) return null;
        if (v.TryGetValue<int>(out var i)) return i;
        // A number beyond the 32-bit range, such as a millisecond timestamp, yields null.
        if (v.TryGetValue<long>(out var l)) return l is >= int.MinValue and <= int.MaxValue ? (int)l : null;
        // A fractional number is truncated toward zero, so 3.9 yields 3.
        if (v.TryGetValue<double>(out var d)) return d is > int.MinValue - 1.0 and < int.MaxValue + 1.0 ? (int)d : null;
        // Numeric strings such as "17" are accepted as well. Anything else, including "3.5",
        // yields null.
        if (v.TryGetValue<string>(out var s) && int.TryParse(s, out var p)) return p;
        return null;
    }

    /// <summary>
    /// Elements that are not objects, including nulls, are skipped.
    /// </summary>
    public static IEnumerable<JsonObject> Objects(this JsonArray array) =>
        array.OfType<JsonObject>();
}
