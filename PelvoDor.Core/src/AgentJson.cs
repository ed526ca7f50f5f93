using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>
/// JSON helpers for <see cref="Agent"/>: reading request arguments loosely, and rendering
/// <see cref="JsonElement"/> values as the tool output the agent sees.
/// </summary>
public static class AgentJson
{
    /// <summary>JSON text for a response or the wire form: compact on one line, or indented.</summary>
    public static string Compact(object value) => JsonText.Compact(value);

    public static string Pretty(object value) => JsonText.Pretty(value);

    /// <summary>Tool output is plain text, so structured values render as indented JSON.</summary>
    public static string Render(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object or JsonValueKind.Array => JsonText.Pretty(Value(value)),
        JsonValueKind.String => value.GetString() ?? "",
        _ => value.GetRawText(),
    };

    public static JsonElement? Object(string text) => JsonRead.Object(text);

    public static JsonElement? Member(JsonElement value, string key) => JsonRead.Member(value, key);

    public static string? Text(JsonElement value, string key) => JsonRead.Str(value, key);

    /// <summary>Request arguments as plain values: strings, numbers, bools, arrays, and nested object dictionaries.</summary>
    public static Dictionary<string, object?> Members(JsonElement? value)
    {
        // Missing, null or non-object arguments give an empty dictionary, never null.
        var members = new Dictionary<string, object?>();
        if (value is not { ValueKind: JsonValueKind.Object } element)
            return members;
        // A duplicated key keeps its last value, because the indexer overwrites.
        foreach (var member in element.EnumerateObject())
            members[member.Name] = Value(member.Value);
        return members;
    }

    /// <summary>
    /// Numbers that fit a long become long, and anything else becomes double. For example, 3 gives
    /// 3L, while 3.0 and 1e30 give doubles. JSON null gives null.
    /// </summary>
    public static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => Members(value),
        JsonValueKind.Array => value.EnumerateArray().Select(Value).ToList(),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var whole) ? (object)whole : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };
}
