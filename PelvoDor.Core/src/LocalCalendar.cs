using System;
using System.Linq;

namespace PelvoDor.Core;

/// <summary>This host's day arithmetic in a given time zone: day
/// boundaries and day steps follow the local wall clock, so they stay
/// right across DST changes.</summary>
public sealed class LocalCalendar
{
    /// <param name="timeZone">Zone for day boundaries; <see
    /// cref="TimeZoneInfo.Local"/> for <see cref="Current"/>.</param>
    public LocalCalendar(TimeZoneInfo timeZone)
    {
        TimeZone = timeZone;
    }

    public static LocalCalendar Current => new LocalCalendar(TimeZoneInfo.Local);

    public TimeZoneInfo TimeZone { get; }

    /// <summary>The local wall-clock time of an instant.</summary>
    public DateTime WallClock(DateTimeOffset instant)
    {
        // The offset-correct local time, with the offset dropped; the result has Kind Unspecified.
        return TimeZoneInfo.ConvertTime(instant, TimeZone).DateTime;
    }

    /// <summary>The instant of a local wall-clock time. A time skipped
    /// by a DST change reads with the offset before the gap; an
    /// ambiguous time takes the larger offset, i.e. the earlier
    /// instant.</summary>
    public DateTimeOffset Instant(DateTime wallClock)
    {
        // Unspecified kind makes the zone queries treat this as wall time in TimeZone rather than
        // as Local or UTC.
        var local = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
        if (TimeZone.IsInvalidTime(local))
        {
            // Read with the offset of the day before, then shown at the day after's offset. Gap
            // +01:00 to +02:00: 02:30 becomes 01:30Z, shown as 03:30+02:00.
            return new DateTimeOffset(local, TimeZone.GetUtcOffset(local.AddDays(-1)))
                .ToOffset(TimeZone.GetUtcOffset(local.AddDays(1)));
        }
        var offset = TimeZone.IsAmbiguousTime(local)
            ? TimeZone.GetAmbiguousTimeOffsets(local).Max()
            : TimeZone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset);
    }

    /// <summary>Start of the given local date; null when the date does
    /// not exist.</summary>
    public DateTimeOffset? Date(long year, long month, long day)
    {
        // Range checks come before the int casts, so out-of-range long values cannot wrap into
        // valid ones.
        if (year < 1 || year > 9999 || month < 1 || month > 12)
        {
            return null;
        }
        // Catches dates like 29 February in a non-leap year.
        if (day < 1 || day > DateTime.DaysInMonth((int)year, (int)month))
        {
            return null;
        }
        return Instant(new DateTime((int)year, (int)month, (int)day));
    }

    public DateTimeOffset StartOfDay(DateTimeOffset instant)
    {
        // Where midnight falls in a DST gap, Instant moves the start forward past the gap.
        return Instant(WallClock(instant).Date);
    }

    public DateTimeOffset AddingDays(DateTimeOffset instant, int days)
    {
        // Steps whole wall-clock days, so a step across a DST change can be 23 or 25 hours long.
        return Instant(WallClock(instant).AddDays(days));
    }

    public DateOnly Day(DateTimeOffset instant)
    {
        return DateOnly.FromDateTime(WallClock(instant));
    }

    public bool IsSameDay(DateTimeOffset first, DateTimeOffset second)
    {
        return Day(first) == Day(second);
    }
}
