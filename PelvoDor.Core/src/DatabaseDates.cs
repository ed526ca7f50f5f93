using System.Globalization;
using System.Text.RegularExpressions;

namespace PelvoDor.Core;

/// <summary>
/// How dates are written into the recordings database.
///
/// These timestamps sort, compare, total durations and chart, so the wording is a
/// contract: many parts of the app write them, while reading one back is always
/// this one function. Keep the two in step.
/// </summary>
static partial class DatabaseDate
{
    /// <summary>
    /// The canonical stored wording: the instant in UTC, millisecond precision,
    /// always fractional even when zero so text sorts and compares in time order.
    /// A stored value may still be other text, which is why Parse checks it.
    /// </summary>
    public static string Text(DateTimeOffset date)
    {
        // UTC and the invariant culture keep local offsets and culture-specific digits or
        // separators out of the text. An instant at 09:30 +02:00 is written as 07:30:00.000.
        return date.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// What a stored value says the date is: the old database holds epoch
    /// seconds, and a stored text may not be this wording, or may be nothing
    /// like a date. Anything this cannot promise to read is absent rather than
    /// misread, because a fallback would silently move the stored recording
    /// date, and a wrong date is not something the user can see is wrong.
    /// </summary>
    public static DateTimeOffset? Parse(object value)
    {
        if (value is string text) return ParseText(text);
        // Whole epoch seconds come from the old database. The double branch keeps a fraction, so
        // 1.5 reads as one and a half seconds after the epoch. Any other type reads as absent.
        if (value is long seconds) return DateTimeOffset.UnixEpoch.AddSeconds(seconds);
        if (value is double fractional) return DateTimeOffset.UnixEpoch.AddSeconds(fractional);
        return null;
    }

    /// <summary>
    /// A checked reading of the wording: DateTimeOffset.Parse takes almost any
    /// date text, while this accepts only a date, optionally with a time after a
    /// space or a T, a fraction and a Z or an offset, and only real calendar values.
    /// </summary>
    private static DateTimeOffset? ParseText(string text)
    {
        Match match = StoredDate().Match(text);
        // Part reads a group that did not match as 0, so a date alone is midnight and a time
        // without seconds has 0 seconds. It is only called after the success check.
        int Part(int group) =>
            match.Groups[group].Success ? int.Parse(match.Groups[group].ValueSpan, CultureInfo.InvariantCulture) : 0;
        if (!match.Success) return null;
        int year = Part(1), month = Part(2), day = Part(3);
        // The month is checked before DaysInMonth, which throws outside 1 to 12. This refuses a
        // 30th of February rather than letting the constructor throw.
        if (year < 1 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return null;
        // The pattern only promises two digits, so 24 hours or 60 minutes are refused here.
        if (Part(4) > 23 || Part(5) > 59 || Part(6) > 59) return null;
        TimeSpan offset = TimeSpan.Zero;
        // A Z and a missing zone both read as UTC.
        if (match.Groups[8].Success && match.Groups[8].Value != "Z")
        {
            string amount = match.Groups[8].Value;
            // The zone text is a sign, two hour digits, a colon and two minute digits, so "+05:30"
            // gives 5 hours 30 minutes.
            offset = new TimeSpan(
                int.Parse(amount.AsSpan(1, 2), CultureInfo.InvariantCulture),
                int.Parse(amount.AsSpan(4, 2), CultureInfo.InvariantCulture), 0);
            // This is checked before the sign is applied, so one bound covers both directions.
            // DateTimeOffset refuses offsets beyond 14 hours.
            if (offset > TimeSpan.FromHours(14)) return null;
            if (amount[0] == '-') offset = -offset;
        }
        // The fraction is cut to milliseconds, not rounded: ".5" is 500 and ".12345" is 123.
        int milliseconds = match.Groups[7].Success
            ? int.Parse(match.Groups[7].Value.PadRight(3, '0')[..3], CultureInfo.InvariantCulture)
            : 0;
        return new DateTimeOffset(year, month, day, Part(4), Part(5), Part(6), milliseconds, offset);
    }

    /// <summary>
    /// Groups 1 to 3 are the date, 4 to 6 the time, 7 the fraction and 8 the zone. Seconds only
    /// follow minutes, a fraction only follows seconds, and a zone only follows a time.
    /// </summary>
    [GeneratedRegex(@"^(\d{4})-(\d{2})-(\d{2})(?:[ T](\d{2}):(\d{2})(?::(\d{2})(?:\.(\d+))?)?(Z|[+-]\d{2}:\d{2})?)?$", RegexOptions.CultureInvariant)]
    private static partial Regex StoredDate();
}
