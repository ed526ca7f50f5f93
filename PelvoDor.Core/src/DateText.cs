using System.Globalization;
using System.Text.RegularExpressions;

namespace PelvoDor.Core;

/// <summary>Date and time formatting.</summary>
public static partial class DateText
{
    /// <summary>
    /// Local date and time for a point in history: the culture's long date with the weekday
    /// stripped, followed by its short time (e.g. "June 18, 2026 at 10:27 AM" in an en-US
    /// locale). English joins the two with "at"; other cultures with a space.
    /// </summary>
    public static string LongDateShortTime(
        DateTimeOffset instant, LocalCalendar? calendar = null, CultureInfo? culture = null)
    {
        // Resolved at the call, so the current culture is the one in force then.
        culture ??= CultureInfo.CurrentCulture;

        var moment = (calendar ?? LocalCalendar.Current).WallClock(instant);
        // En-US strips "dddd, "; hu-HU etc. have it at the end instead.
        var pattern = Weekday().Replace(culture.DateTimeFormat.LongDatePattern, "").Trim();
        var date = moment.ToString(pattern, culture);
        var time = moment.ToString("t", culture);
        // Any English culture, en-GB as well as en-US, is joined with "at".
        return culture.TwoLetterISOLanguageName == "en" ? $"{date} at {time}" : $"{date} {time}";
    }

    /// <summary>Short time alone, in the current culture's format, on the calendar's wall clock.</summary>
    public static string ShortTime(DateTimeOffset instant, LocalCalendar? calendar = null)
        => (calendar ?? LocalCalendar.Current).WallClock(instant).ToString("t", CultureInfo.CurrentCulture);

    /// <summary>ISO 8601 internet date-time in UTC, to the second, "Z" spelled out.</summary>
    public static string InternetUTC(DateTimeOffset instant)
        => instant.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>ISO 8601 basic date-time in UTC, to the second, without separators.</summary>
    public static string CompactUTC(DateTimeOffset instant)
        => instant.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// An ISO 8601 internet date-time read back, to the offset the text names. Null for a
    /// text that is not one or names no valid date and time.
    /// </summary>
    public static DateTimeOffset? ParseInternet(string text)
    {
        var match = InternetDateTime().Match(text);
        // Called only after the success check, where every group it reads holds digits.
        int Part(int group) => int.Parse(match.Groups[group].ValueSpan, CultureInfo.InvariantCulture);
        if (!match.Success)
            return null;
        // The month is checked before DaysInMonth, which throws outside 1–12. Math.Max keeps year
        // 0 from throwing there; the next check rejects it.
        if (Part(2) is < 1 or > 12 || Part(3) < 1 || Part(3) > DateTime.DaysInMonth(Math.Max(Part(1), 1), Part(2)))
            return null;
        // Hour 24 and second 60 are rejected.
        if (Part(1) < 1 || Part(4) > 23 || Part(5) > 59 || Part(6) > 59)
            return null;
        var offset = TimeSpan.Zero;
        var zone = match.Groups[8].Value;
        if (zone is not ("Z" or "z"))
        {
            // The colon is optional, so "+0530" and "+05:30" both read as 5 h 30 min.
            var clock = zone[1..].Replace(":", "");
            offset = new TimeSpan(
                int.Parse(clock[..2], CultureInfo.InvariantCulture),
                int.Parse(clock[2..], CultureInfo.InvariantCulture),
                0);
            // DateTimeOffset throws for an offset beyond 14 hours, so such text yields null
            // instead.
            if (offset > TimeSpan.FromHours(14))
                return null;
            // The sign is applied after the range check, and the limit is the same either way.
            if (zone[0] == '-')
                offset = -offset;
        }
        var instant = new DateTimeOffset(
            Part(1), Part(2), Part(3), Part(4), Part(5), Part(6), offset);
        // "0" + ".25" parses as 0.25, which adds 2,500,000 ticks. Digits finer than a tick are cut
        // off.
        var fraction = match.Groups[7].Success
            ? double.Parse("0" + match.Groups[7].Value, CultureInfo.InvariantCulture)
            : 0;
        return instant.AddTicks((long)(fraction * TimeSpan.TicksPerSecond));
    }

    /// <summary>Weekday name plus the following separator, in any of the positions .NET's date patterns put it.</summary>
    [GeneratedRegex(@"(^dddd[,\s]*)|([,\s]*dddd)")]
    private static partial Regex Weekday();

    /// <summary>
    /// Four-digit year, month, day, hour, minute, second, optional fraction, then a
    /// designator or ±HH[:MM] offset, in ASCII digits only, which int.Parse reads.
    /// </summary>
    [GeneratedRegex(
        @"^([0-9]{4})-([0-9]{2})-([0-9]{2})[Tt]([0-9]{2}):([0-9]{2}):([0-9]{2})(\.[0-9]+)?([Zz]|[+-][0-9]{2}:?[0-5][0-9])$",
        RegexOptions.CultureInvariant)]
    private static partial Regex InternetDateTime();
}
