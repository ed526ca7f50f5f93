using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>Read access to an externally supplied JSON document —
/// field conveniences plus typed accessors, over <see
/// cref="JsonElement"/>. The accessors are strict: the wrong KIND of
/// member yields no value.</summary>
internal static class JsonRead
{
    /// <summary>The one document reader, over BYTES, so a signed
    /// document is parsed from the exact bytes that were verified. A
    /// UTF-8 BOM is skipped. Null when the bytes are not JSON.</summary>
    public static JsonElement? Parse(byte[] data)
    {
        try
        {
            // A leading UTF-8 BOM is stripped so the parser sees only the JSON text.
            var span = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF
                ? (ReadOnlyMemory<byte>)data.AsMemory(3)
                : data.AsMemory();
            using var document = JsonDocument.Parse(span);
            // Cloned because the root element is unusable once the document is disposed.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Only malformed JSON maps to null; other exceptions propagate.
            return null;
        }
    }

    /// <summary>Parse constrained to an object document.</summary>
    public static JsonElement? Object(byte[] data)
    {
        return Parse(data) is { ValueKind: JsonValueKind.Object } document ? document : null;
    }

    /// <summary>Parse over TEXT: a convenience for callers holding a
    /// string, encoded to UTF-8 for the byte reader.</summary>
    public static JsonElement? Object(string text)
    {
        // Text goes through the same byte parser, so strings and bytes follow identical rules.
        return Object(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Named member of a JSON object; null for any other node
    /// kind or an absent key.</summary>
    public static JsonElement? Member(this JsonElement element, string key)
    {
        // The kind check comes first because TryGetProperty throws on a non-object element.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var member)
            ? member
            : null;
    }

    /// <summary>Contracted member: text; null when absent or not
    /// text.</summary>
    public static string? Str(this JsonElement element, string key)
    {
        return AsString(element.Member(key));
    }

    /// <summary>Contracted member: number (a boolean reads as 1 or 0);
    /// null when absent or of any other kind. Strings are NOT
    /// coerced.</summary>
    public static double? Num(this JsonElement element, string key)
    {
        return AsDouble(element.Member(key));
    }

    /// <summary>Contracted member: integral number; null when absent,
    /// not a number, or fractional.</summary>
    public static long? Int(this JsonElement element, string key)
    {
        return AsInteger(element.Member(key));
    }

    /// <summary>Contracted member: boolean. A NUMBER of exactly 1 or 0
    /// is also accepted.</summary>
    public static bool? Flag(this JsonElement element, string key)
    {
        return AsBool(element.Member(key));
    }

    /// <summary>Contracted member: a JSON object as its own node; null
    /// when absent or not an object node.</summary>
    public static JsonElement? Obj(this JsonElement element, string key)
    {
        return element.Member(key) is { ValueKind: JsonValueKind.Object } node ? node : null;
    }

    /// <summary>Contracted member: an array of objects; null when
    /// absent, not an array, or when any item is not an object.</summary>
    public static IReadOnlyList<JsonElement>? Objs(this JsonElement element, string key)
    {
        return AsObjects(element.Member(key));
    }

    /// <summary>This node as the text it wraps, or null for any other
    /// kind or an absent node.</summary>
    public static string? AsString(JsonElement? value)
    {
        return value is { ValueKind: JsonValueKind.String } node ? node.GetString() : null;
    }

    /// <summary>This node as a number: a JSON number, or true/false as
    /// 1/0; strings and every other kind yield null.</summary>
    public static double? AsDouble(JsonElement? value)
    {
        if (value is not { } node)
        {
            return null;
        }
        switch (node.ValueKind)
        {
            case JsonValueKind.Number:
                return node.GetDouble();
            case JsonValueKind.True:
                return 1;
            case JsonValueKind.False:
                return 0;
            default:
                return null;
        }
    }

    /// <summary>This node as an INTEGRAL number.</summary>
    public static long? AsInteger(JsonElement? value)
    {
        if (AsDouble(value) is not { } number)
        {
            return null;
        }
        // Fractional values are refused. The 9e18 bound stays under long.MaxValue, so the cast
        // cannot overflow. Examples: 3.0 gives 3, 3.5 gives null, true gives 1. Integers beyond
        // 2^53 arrive already rounded by the double conversion.
        if (number != Math.Floor(number) || double.Abs(number) >= 9e18)
        {
            return null;
        }
        return (long)number;
    }

    /// <summary>This node as a boolean; a number of exactly 1 or 0 also
    /// counts, any other number is null.</summary>
    public static bool? AsBool(JsonElement? value)
    {
        if (value is not { } node)
        {
            return null;
        }
        switch (node.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                // 1 and 1.0 both read as true. 2 or 0.5 read as null.
                if (node.GetDouble() == 1) { return true; }
                if (node.GetDouble() == 0) { return false; }
                return null;
            default:
                return null;
        }
    }

    /// <summary>This node's ITEMS, lenient: an array is its items, any
    /// other node or an absent one yields none.</summary>
    public static IReadOnlyList<JsonElement> AsItems(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Array } node)
        {
            // Unlike AsObjects, an absent or non-array node gives an empty list, not null.
            return Array.Empty<JsonElement>();
        }
        var items = new List<JsonElement>();
        foreach (var item in node.EnumerateArray())
        {
            items.Add(item);
        }
        return items;
    }

    /// <summary>This node as an ARRAY OF OBJECTS, or null: one item
    /// that is not an object invalidates the WHOLE collection rather
    /// than being quietly dropped.</summary>
    public static IReadOnlyList<JsonElement>? AsObjects(JsonElement? value)
    {
        if (value is not { ValueKind: JsonValueKind.Array } node)
        {
            return null;
        }
        var items = node.EnumerateArray().ToList();
        // An empty array passes, since All is true on no items, and yields an empty list.
        if (!items.All(item => item.ValueKind == JsonValueKind.Object))
        {
            return null;
        }
        return items;
    }

    /// <summary>An empty JSON object.</summary>
    public static readonly JsonElement EmptyObject = Parse("{}"u8.ToArray()).Value;

    /// <summary>The bytes' first <paramref name="limit"/> as text — for
    /// error/diagnostic surfaces that echo a document verbatim.</summary>
    public static string TextPrefix(byte[] data, int limit)
    {
        // The cut is by byte count. A multibyte character split at the limit decodes as a
        // replacement character.
        return Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, limit));
    }
}
