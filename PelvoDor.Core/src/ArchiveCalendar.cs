using System.Globalization;

namespace PelvoDor.Core;

/// <summary>A localized month grid's calendar arithmetic.</summary>
public static class ArchiveCalendar
{
    // Each supported language's own short weekday names, Sunday first because that's the order a calendar
    // grid is laid out in before the user's first-day-of-week setting moves it.
    static readonly Dictionary<string, string[]> FromSunday = new()
    {
        ["ar"] = ["ح", "ن", "ث", "ر", "خ", "ج", "س"],
        ["cs"] = ["ne", "po", "út", "st", "čt", "pá", "so"],
        ["da"] = ["sø", "ma", "ti", "on", "to", "fr", "lø"],
        ["de"] = ["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"],
        ["en"] = ["Su", "Mo", "Tu", "We", "Th", "Fr", "Sa"],
        ["es"] = ["D", "L", "M", "X", "J", "V", "S"],
        ["fr"] = ["di", "lu", "ma", "me", "je", "ve", "sa"],
        ["he"] = ["א׳", "ב׳", "ג׳", "ד׳", "ה׳", "ו׳", "ש׳"],
        ["hi"] = ["र", "सो", "मं", "बु", "गु", "शु", "श"],
        ["id"] = ["Min", "Sen", "Sel", "Rab", "Kam", "Jum", "Sab"],
        ["it"] = ["do", "lu", "ma", "me", "gi", "ve", "sa"],
        ["ja"] = ["日", "月", "火", "水", "木", "金", "土"],
        ["ko"] = ["일", "월", "화", "수", "목", "금", "토"],
        ["lt"] = ["sk", "pr", "an", "tr", "kt", "pn", "št"],
        ["nl"] = ["zo", "ma", "di", "wo", "do", "vr", "za"],
        ["pl"] = ["ni", "po", "wt", "śr", "cz", "pt", "so"],
        ["pt-BR"] = ["dom", "seg", "ter", "qua", "qui", "sex", "sáb"],
        ["ru"] = ["Вс", "Пн", "Вт", "Ср", "Чт", "Пт", "Сб"],
        ["sv"] = ["sö", "må", "ti", "on", "to", "fr", "lö"],
        ["th"] = ["อา", "จ", "อ", "พ", "พฤ", "ศ", "ส"],
        ["tr"] = ["Pa", "Pz", "Sa", "Ça", "Pe", "Cu", "Cm"],
        ["uk"] = ["нд", "пн", "вт", "ср", "чт", "пт", "сб"],
        ["vi"] = ["CN", "T2", "T3", "T4", "T5", "T6", "T7"],
        ["zh-Hans"] = ["日", "一", "二", "三", "四", "五", "六"],
        ["zh-Hant"] = ["日", "一", "二", "三", "四", "五", "六"],
    };

    public static DateOnly StartOfMonth(DateOnly day)
    {
        return new DateOnly(day.Year, day.Month, 1);
    }

    /// <summary>
    /// Moves to the month's first day before adding, so the result is always a month start. For
    /// example, Jan 31 shifted by 1 gives Feb 1, not a date clamped to Feb 28.
    /// </summary>
    public static DateOnly ShiftingMonth(DateOnly month, int by)
    {
        return StartOfMonth(month).AddMonths(by);
    }

    /// <summary>How many recordings started on each day. A day with none simply isn't in the result —
    /// a missing key is "no calls", never an error.</summary>
    public static IReadOnlyDictionary<DateOnly, int> Counts(
        IEnumerable<Recording> recordings,
        LocalCalendar? calendar = null
    )
    {
        // Recordings are grouped by the local day of StartedAt, so days with no recordings never
        // get a key.
        var local = calendar ?? LocalCalendar.Current;
        return recordings
            .GroupBy(recording => local.Day(recording.StartedAt))
            .ToDictionary(group => group.Key, group => group.Count());
    }

    /// <summary>One <see cref="Cell"/> per slot in a month grid of whole weeks, with <see cref="Cell.InMonth"/>
    /// telling which ones are days of the month.</summary>
    public static IReadOnlyList<Cell> Cells(DateOnly month, DayOfWeek? firstWeekday = null)
    {
        var first = StartOfMonth(month);
        var days = DateTime.DaysInMonth(first.Year, first.Month);
        var weekStart = firstWeekday ?? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // Counts the cells from the previous month before the 1st. A month starting on Wednesday
        // (3) with a Monday (1) start gives (3-1+7)%7 = 2. The +7 keeps the result from going
        // negative: Sunday (0) with a Monday start gives 6.
        var leading = (((int)first.DayOfWeek - (int)weekStart) + 7) % 7;
        // Rounds up to whole weeks, so 2 leading cells plus 31 days gives 35 cells. The total is
        // always between 28 and 42.
        var total = (int)Math.Ceiling((leading + days) / 7.0) * 7;
        return
        [
            .. Enumerable.Range(0, total).Select(
                index => new Cell(first.AddDays(index - leading), index >= leading && index < leading + days)
            )
        ];
    }

    /// <summary>The weekday names in the order <see cref="Cells"/> lays them out (first weekday first) — or, for
    /// a language without its own short names here, .NET's abbreviated names cut to two characters, falling back
    /// to the shortest names when those collide.</summary>
    public static IReadOnlyList<string> WeekdaySymbols(CultureInfo? culture = null)
    {
        var actual = culture ?? CultureInfo.CurrentCulture;
        var language = AppLanguage.Supported(actual.Name);
        // Uses .NET names when the language isn't supported or has no entry in the table.
        string[] symbols = language != null && FromSunday.TryGetValue(language, out var own)
            ? own
            : Shortened(actual.DateTimeFormat);
        // Rotates the Sunday-first list. With Monday (1) first, slot 0 shows symbols[1]. The
        // headings match Cells only when Cells is given this same first weekday.
        var shift = (int)actual.DateTimeFormat.FirstDayOfWeek;
        return [.. Enumerable.Range(0, 7).Select(index => symbols[(index + shift) % 7])];
    }

    static string[] Shortened(DateTimeFormatInfo format)
    {
        var abbreviated = format.AbbreviatedDayNames.Select(name => Strings.Prefix(name, 2)).ToArray();
        // If two names become equal after cutting to two characters, ShortestDayNames is used as a
        // whole. Those names are not checked for collisions.
        return abbreviated.Distinct().Count() < abbreviated.Length ? format.ShortestDayNames : abbreviated;
    }

    /// <summary>The badge's accessibility label.</summary>
    public static string CallsLabel(int count)
    {
        // Zero gets its own wording instead of "0 calls".
        return count == 0 ? L.T("no calls") : L.T("{0} calls", count);
    }

    public sealed record Cell(DateOnly Date, bool InMonth);
}
