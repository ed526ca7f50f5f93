namespace PelvoDor.Core;

/// <summary>
/// Another representation.
/// </summary>
public static class AgreementRawValues
{
    /// <summary>
    /// Any kind that is not named falls back to "reminder", while reading an unknown string back
    /// gives null.
    /// </summary>
    public static string RawValue(this AgreementKind kind) => kind switch
    {
        AgreementKind.Meeting => "meeting",
        AgreementKind.Deadline => "deadline",
        _ => "reminder",
    };

    public static AgreementKind? KindFromRawValue(string rawValue) => rawValue switch
    {
        "meeting" => AgreementKind.Meeting,
        "deadline" => AgreementKind.Deadline,
        "reminder" => AgreementKind.Reminder,
        _ => null,
    };
    /// <summary>
    /// Any status that is not named falls back to "suggested".
    /// </summary>
    public static string RawValue(this AgreementStatus status) => status switch
    {
        AgreementStatus.Added => "added",
        AgreementStatus.Dismissed => "dismissed",
        _ => "suggested",
    };

    public static AgreementStatus? StatusFromRawValue(string rawValue) => rawValue switch
    {
        "suggested" => AgreementStatus.Suggested,
        "added" => AgreementStatus.Added,
        "dismissed" => AgreementStatus.Dismissed,
        _ => null,
    };
}

/// <summary>
/// Something the meeting agreed to put on the calendar.
/// </summary>
public sealed record Agreement
{
    public const string DatabaseTableName = "agreement";

    public long? Id { get; init; }
    public required long RecordingId { get; init; }
    public required string Title { get; init; }
    public required AgreementKind Kind { get; init; }
    public Owner? Owner { get; init; }

    /// <summary>The day, local time, in ISO-8601.</summary>
    public required string Day { get; init; }

    /// <summary>The time, or nothing at all when the record has come out all-day.</summary>
    public string? Time { get; init; }

    /// <summary>The minutes from <see cref="Time"/> to the end, or nothing to assume <see cref="DefaultMinutes"/>.</summary>
    public int? DurationMinutes { get; init; }

    /// <summary>The sentence it rose out of, to be shown back and never invented.</summary>
    public string? Quote { get; init; }

    public double? AtSeconds { get; init; }
    public AgreementStatus Status { get; init; }

    /// <summary>A full-day event has come out of it, because there was no time to give it one.</summary>
    public bool IsAllDay => Time == null;

    /// <summary>The length assumed when no duration was given.</summary>
    public const int DefaultMinutes = 30;

    /// <summary>Five minutes of fondness must not invent two dentist appointments.</summary>
    public string DuplicateKey => Day + "|" + Strings.Lowercased(Title);

    /// <summary>The same record, as JSON-able values.</summary>
    public IReadOnlyDictionary<string, object> JsonObject => JsonText.WithoutNulls(
        ("title", Title),
        ("kind", Kind.RawValue()),
        ("owner", Owner?.RawValue()),
        ("date", Day),
        ("time", Time),
        ("duration_minutes", DurationMinutes),
        ("quote", Quote),
        ("at", AtSeconds),
        ("added_to_calendar", Status == AgreementStatus.Added)
    );

    /// <summary>Where on the calendar this record begins.</summary>
    public DateTimeOffset? Start
    {
        get
        {
            if (Date(Day) is not { } date) return null;
            // With no time, or one that cannot be read, the start is midnight at the start of the
            // day.
            if (Time == null || MinutesIntoDay(Time) is not { } minutes) return date;
            var calendar = LocalCalendar.Current;
            // The minutes are added to the local wall-clock date before it becomes an instant, so
            // "14:00" stays 14:00 local time even on a day when the clocks change.
            var day = calendar.WallClock(date).Date;
            return calendar.Instant(day.AddMinutes(minutes));
        }
    }

    /// <summary>Where it ends, which is another matter from where it starts.</summary>
    public DateTimeOffset? End => Start is not { } start
        ? null
        : IsAllDay ? LocalCalendar.Current.AddingDays(start, 1) : start.AddSeconds((DurationMinutes ?? DefaultMinutes) * 60);

    /// <summary>A day on the calendar, such as 2026-06-29, at its start.</summary>
    public static DateTimeOffset? Date(string day)
    {
        var parts = day.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(Strings.Integer).ToList();
        // Exactly three numeric parts are needed, so "2026-06-29" gives 2026, 6 and 29. Empty
        // parts are dropped, so "2026--06-29" is read the same way.
        return parts is [{ } year, { } month, { } dayOfMonth] ? LocalCalendar.Current.Date(year, month, dayOfMonth) : null;
    }

    /// <summary>Two o'clock is the 840th minute of the day.</summary>
    public static int? MinutesIntoDay(string time)
    {
        // Only "hours:minutes" is accepted, so "14:00" gives 840 while "14:00:30" and "24:00" give
        // nothing.
        var parts = Strings.TrimWhitespaces(time).Split(':', StringSplitOptions.RemoveEmptyEntries).Select(Strings.Integer).ToList();
        return
            parts is not [{ } hours, { } minutes] ? null :
            hours is < 0 or >= 24 || minutes is < 0 or >= 60 ? null :
            (int)(hours * 60 + minutes);
    }

    /// <summary>What day the owner thinks it is, at the place the owner is.</summary>
    public static string DayOf(DateTimeOffset date) => LocalCalendar.Current.WallClock(date).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static string TimeOf(DateTimeOffset date) => LocalCalendar.Current.WallClock(date).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public static string TimeOf(int minutesIntoDay) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{minutesIntoDay / 60:00}:{minutesIntoDay % 60:00}");

    private static readonly string[] Weekdays = ["monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday"];

    /// <summary>The named weekday of the same week, or the date itself when the name is no weekday.</summary>
    public static DateTimeOffset Moving(DateTimeOffset date, string toWeekday)
    {
        // Names are matched after trimming and lowercasing, and only against the English names in
        // Weekdays.
        var target = Array.IndexOf(Weekdays, Strings.Lowercased(Strings.TrimWhitespaces(toWeekday)));
        if (target < 0) return date;
        var calendar = LocalCalendar.Current;
        // DayOfWeek counts from Sunday as 0. Adding 6 modulo 7 makes Monday 0 and Sunday 6,
        // matching the order of Weekdays. A Sunday moved to "monday" therefore goes back six days,
        // not forward one.
        var current = ((int)calendar.WallClock(date).DayOfWeek + 6) % 7;
        return calendar.AddingDays(date, target - current);
    }
}
