using System.Globalization;

namespace PelvoDor.Core;

/// <summary>The text helpers the code base shares; case and number handling never depend on the user's locale except where a comparison is shown.</summary>
public static class Strings
{
    public static string Lowercased(this string text) => text.ToLowerInvariant();

    public static string TrimWhitespaces(this string text) => text.Trim();

    /// <summary>A whole integer in invariant digits, with an optional sign; null for anything else.</summary>
    public static long? Integer(this string text) =>
        long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>A finite decimal number in invariant form; null for anything else.</summary>
    public static double? Number(this string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : null;

    /// <summary>The first <paramref name="length"/> characters, never splitting a character.</summary>
    public static string Prefix(this string text, int length)
    {
        if (length <= 0) return "";
        var info = new StringInfo(text);
        return info.LengthInTextElements <= length ? text : info.SubstringByTextElements(0, length);
    }

    public static bool SameIgnoringCase(string first, string second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>The text with what a file name cannot hold replaced by "-", trimmed; "Untitled" when nothing is left.</summary>
    public static string SafeFileName(string text)
    {
        var cleaned = new string([.. text.Select(character =>
            char.IsControl(character) || "/\\:*?\"<>|".Contains(character) ? '-' : character)]).Trim().Trim('.').Trim();
        return cleaned.Length > 0 ? cleaned : "Untitled";
    }

    /// <summary>Orders as a file browser does: ignoring case, and numbers by their value.</summary>
    public static int LocalizedStandardCompare(string? first, string? second) =>
        CultureInfo.CurrentCulture.CompareInfo.Compare(first, second, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

    /// <summary>How many characters a reader sees.</summary>
    public static int CharacterCount(string text) => new StringInfo(text).LengthInTextElements;

    public static string FixedTwoDecimals(double value) => value.ToString("F2", CultureInfo.InvariantCulture);

    public static string TrimCharacters(this string text, Func<char, bool> trimmed)
    {
        int start = 0, end = text.Length;
        while (start < end && trimmed(text[start])) start++;
        while (end > start && trimmed(text[end - 1])) end--;
        return text[start..end];
    }

    public static bool IsWhitespace(this char character) => char.IsWhiteSpace(character);
}
