using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>A day's name: "Today", "Yesterday", or the weekday and date, by the owner's own calendar
/// rather than UTC; the one day heading every view shares.</summary>
public static class DayText
{
    public static string Title(DateOnly day)
    {
        // Today comes from the local clock, so Today and Yesterday move at local midnight rather
        // than UTC midnight.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The year is appended only for days outside the current year.
        var current = day.Year == today.Year;
        var monthDay = day.ToString(culture.DateTimeFormat.MonthDayPattern, culture) + (current ? "" : day.ToString(" yyyy", culture));
        if (day == today) return L.T("Today, {0}", monthDay);
        if (day == today.AddDays(-1)) return L.T("Yesterday, {0}", monthDay);
        // Older days lead with the full weekday name in the current culture.
        return day.ToString("dddd, ", culture) + monthDay;
    }

    /// <summary>The heading for the local day an instant falls on.</summary>
    public static string Title(DateTimeOffset instant) => Title(Day(instant));

    /// <summary>A call's stamp: the day named or dated as above, then the time. Time of day is what tells
    /// two calls made that same day apart.</summary>
    public static string Short(DateTimeOffset instant)
    {
        var day = Day(instant);
        // Same Today and Yesterday rule as Title, but followed by the time instead of the date.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var time = DateText.ShortTime(instant, null);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        if (day == today) return L.T("Today, {0}", time);
        if (day == today.AddDays(-1)) return L.T("Yesterday, {0}", time);
        // Older calls show day and short month with the time, and this stamp never adds the year.
        return day.ToString("d MMM", culture) + ", " + time;
    }

    /// <summary>A call's day on its own, as day and short month.</summary>
    public static string DayAndShortMonth(DateTimeOffset instant) => Day(instant).ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The owner's local day an instant falls on, by the calendar the owner's clock reads.</summary>
    public static DateOnly Day(DateTimeOffset instant) => LocalCalendar.Current.Day(instant);
}
