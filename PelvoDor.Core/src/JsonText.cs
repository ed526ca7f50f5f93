using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelvoDor.Core;

/// <summary>The one JSON writer for this code base's own output:
/// object keys are sorted ordinally and a non-finite double is written
/// as null, since JSON has no literal for it.</summary>
internal static class JsonText
{
    /// <summary>Pretty-printed form of <paramref name="value"/>
    /// (name/value pair sequences and arrays, nested arbitrarily).</summary>
    public static string Pretty(object? value)
    {
        var text = new StringBuilder();
        Write(text, value, 0, false);
        return text.ToString();
    }

    /// <summary>Compact form (no whitespace, forward slashes
    /// escaped).</summary>
    public static string Compact(object? value)
    {
        var text = new StringBuilder();
        Write(text, value, null, true);
        return text.ToString();
    }

    /// <summary>A name/value pair sequence from tuples, dropping members
    /// whose value is null.</summary>
    public static Dictionary<string, object?> WithoutNulls(
        params (string key, object? value)[] members)
    {
        // Duplicate keys make ToDictionary throw, and null-valued duplicates are dropped first.
        return members.Where(member => member.value != null).ToDictionary(member => member.key, member => member.value);
    }

    /// <param name="indent">Current nesting depth in spaces, or null for
    /// the compact form.</param>
    private static void Write(StringBuilder text, object? value, int? indent, bool escapeSlashes)
    {
        switch (value)
        {
            case null:
                text.Append("null");
                break;
            // Must precede the IEnumerable cases, since a string is also a sequence of chars.
            case string str:
                WriteString(text, str, escapeSlashes);
                break;
            case bool flag:
                text.Append(flag ? "true" : "false");
                break;
            // "R" round-trips, so reading the text back gives the same double.
            case double number:
                // Non-finite has no JSON literal: write null instead.
                text.Append(double.IsFinite(number)
                    ? number.ToString("R", CultureInfo.InvariantCulture)
                    : "null");
                break;
            // Only int and long are integral here. Other numeric types such as float or decimal
            // reach the default case and throw.
            case int or long:
                text.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                break;
            // Must precede the general IEnumerable case so pair sequences become objects rather
            // than arrays.
            case IEnumerable<KeyValuePair<string, object?>> members:
                // Ordinal sorting makes output independent of insertion order and culture.
                var sorted = members.OrderBy(member => member.Key, StringComparer.Ordinal).ToList();
                WriteContainer(text, '{', '}', sorted.Count, indent, index =>
                {
                    WriteString(text, sorted[index].Key, escapeSlashes);
                    text.Append(indent == null ? ":" : " : ");
                    Write(text, sorted[index].Value, indent is { } at ? at + 2 : null, escapeSlashes);
                });
                break;
            case System.Collections.IEnumerable items:
                var list = items.Cast<object?>().ToList();
                WriteContainer(text, '[', ']', list.Count, indent,
                    index => Write(text, list[index], indent is { } inner ? inner + 2 : null, escapeSlashes));
                break;
            default:
                throw new ArgumentException(value.GetType().Name + " cannot be written as JSON");
        }
    }

    private static void WriteContainer(StringBuilder text, char open, char close, int count, int? indent,
        Action<int> writeItem)
    {
        text.Append(open);
        for (var index = 0; index < count; index++)
        {
            if (index > 0)
            {
                text.Append(',');
            }
            if (indent is { } depth)
            {
                // Items sit two spaces deeper than the container's own depth.
                text.Append('\n').Append(' ', depth + 2);
            }
            writeItem(index);
        }
        if (indent is { } closeDepth)
        {
            text.Append('\n');
            // An empty container in the pretty form spans a blank line: "{", empty line, "}".
            if (count == 0)
            {
                text.Append('\n');
            }
            text.Append(' ', closeDepth);
        }
        text.Append(close);
    }

    /// <summary>The named escapes plus \u00XX for every other control
    /// below U+0020 (0x7F is not escaped); forward slash escaped only in
    /// the compact form.</summary>
    private static void WriteString(StringBuilder text, string value, bool escapeSlashes)
    {
        text.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"':
                    text.Append("\\\"");
                    break;
                case '\\':
                    text.Append("\\\\");
                    break;
                case '/' when escapeSlashes:
                    text.Append("\\/");
                    break;
                case '\b':
                    text.Append("\\b");
                    break;
                case '\f':
                    text.Append("\\f");
                    break;
                case '\n':
                    text.Append("\\n");
                    break;
                case '\r':
                    text.Append("\\r");
                    break;
                case '\t':
                    text.Append("\\t");
                    break;
                case var _ when character < 0x20:
                    text.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    break;
                default:
                    text.Append(character);
                    break;
            }
        }
        text.Append('"');
    }
}
