using System.Globalization;
using System.Text;

namespace PelvoDor.Core;

/// <summary>Builds an agreement's calendar notes, its web calendar links and its one-event .ics file.</summary>
public static class AgreementCalendar
{
    /// <summary>Fifteen minutes before a timed agreement; for an all-day one, nine hours after its day begins.</summary>
    public static TimeSpan AlarmOffset(this Agreement agreement)
    {
        // A negative value means before the start. For an all-day event, +9 h after midnight rings
        // at 09:00 on the day itself.
        return agreement.IsAllDay ? new TimeSpan(hours: 9, 0, 0) : TimeSpan.FromMinutes(-15);
    }

    public static string Notes(this Agreement agreement, Recording recording)
    {
        List<string> lines = [recording.Origin];
        var summary = recording.SummaryShort;
        if (summary != null)
            lines.Add(summary);
        var quote = agreement.Quote;
        if (quote != null)
            lines.AddRange(["", "“" + quote + "”"]);
        return string.Join("\n", lines);
    }

    /// <summary>Null when a start or end time can't be computed, rather than emitting a broken link.</summary>
    public static string? GoogleCalendarLink(this Agreement agreement, string notes)
    {
        if (agreement.Start is not { } startDate || agreement.End is not { } endDate)
            return null;
        string[] dates = agreement.IsAllDay
            ? [CompactDay(startDate), CompactDay(endDate)]
            : [DateText.CompactUTC(startDate), DateText.CompactUTC(endDate)];
        return Links.Link(
            host: "calendar.google.com",
            path: "/calendar/render",
            query:
            [
                ("action", "TEMPLATE"), ("text", agreement.Title), ("dates", string.Join("/", dates)),
                ("details", notes),
            ],
            scheme: "https"
        );
    }

    /// <summary>outlook.live.com, outlook.office.com.</summary>
    public static string? OutlookLink(this Agreement agreement, string host, string notes)
    {
        if (agreement.Start is not { } startDate || agreement.End is not { } endDate)
            return null;
        // All-day events send a plain date; timed events send a UTC timestamp.
        Func<DateTimeOffset, string> format = agreement.IsAllDay ? Agreement.DayOf : DateText.InternetUTC;
        return Links.Link(
            host: host,
            path: "/calendar/0/deeplink/compose",
            query:
            [
                ("path", "/calendar/action/compose"), ("rru", "addevent"), ("subject", agreement.Title),
                ("body", notes), ("startdt", format(startDate)), ("enddt", format(endDate)),
                ("allday", agreement.IsAllDay ? "true" : "false"),
            ],
            scheme: "https"
        );
    }

    /// <summary>One event with a single display alarm; clients need CRLF, folded lines and VALUE=DATE forms
    /// for all-day events.</summary>
    public static string? IcsFile(this Agreement agreement, string notes, string? uid = null, DateTimeOffset? now = null)
    {
        if (agreement.Start is not { } startDate || agreement.End is not { } endDate)
            return null;
        string[] startAndEnd = agreement.IsAllDay
            ? ["DTSTART;VALUE=DATE:" + CompactDay(startDate), "DTEND;VALUE=DATE:" + CompactDay(endDate)]
            : ["DTSTART:" + DateText.CompactUTC(startDate), "DTEND:" + DateText.CompactUTC(endDate)];
        var offset = agreement.AlarmOffset();
        // The sign is written separately in TRIGGER, so only the size is kept here, with seconds
        // truncated. For example, -15 min gives "-PT15M" and 9 h gives "PT540M".
        var minutes = ((long)Math.Abs(offset.TotalSeconds) / 60).ToString(CultureInfo.InvariantCulture);
        List<string> lines = [
            "BEGIN:VCALENDAR",
            "VERSION:2.0",
            "PRODID:-//Lanvovex//PelvoDor//EN",
            "CALSCALE:GREGORIAN",
            "BEGIN:VEVENT",
            "UID:" + (uid ?? Guid.NewGuid().ToString().ToUpperInvariant()) + "@recorder.lanvovex.example",
            "DTSTAMP:" + DateText.CompactUTC(now ?? DateTimeOffset.UtcNow),
        ];
        lines.AddRange(startAndEnd);
        lines.Add("SUMMARY:" + IcsEscaped(agreement.Title));
        lines.Add("DESCRIPTION:" + IcsEscaped(notes));
        lines.Add("BEGIN:VALARM");
        lines.Add("ACTION:DISPLAY");
        lines.Add("DESCRIPTION:" + IcsEscaped(agreement.Title));
        lines.Add($"TRIGGER:{(offset < TimeSpan.Zero ? "-" : "")}PT{minutes}M");
        lines.Add("END:VALARM");
        lines.Add("END:VEVENT");
        lines.Add("END:VCALENDAR");
        // Each content line is folded on its own. Lines are joined with CRLF, and the file ends
        // with a CRLF.
        return string.Join("\r\n", lines.Select(IcsFolded)) + "\r\n";
    }

    static string CompactDay(DateTimeOffset date)
    {
        return Agreement.DayOf(date).Replace("-", "");
    }

    /// <summary>iCalendar text escaping: backslash, semicolon, comma and line breaks.</summary>
    static string IcsEscaped(string text)
    {
        // The backslash must be escaped first, or the backslashes added by the later replacements
        // would be doubled. CRLF is replaced before LF, so it becomes a single \n.
        return text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
    }

    /// <summary>At most 75 octets per folded physical line (RFC 5545), continuation lines indented by one space.
    /// Splitting by grapheme (not by scalar, not by UTF-8 byte offset) so a continuation never lands mid-character, while staying within the byte limit.</summary>
    static string IcsFolded(string line)
    {
        const int limit = 75;
        List<string> chunks = [];
        StringBuilder current = new();
        var currentOctets = 0;
        var textElements = StringInfo.GetTextElementEnumerator(line);
        while (textElements.MoveNext())
        {
            var element = textElements.GetTextElement();
            var octets = Encoding.UTF8.GetByteCount(element);
            // A continuation line starts with a space that counts toward the 75, so it has room
            // for 74 octets.
            var allowed = chunks.Count == 0 ? limit : limit - 1;
            // The line breaks before the element that would overflow, so no element is ever split.
            if (currentOctets + octets > allowed)
            {
                chunks.Add(current.ToString());
                current.Clear();
                currentOctets = 0;
            }
            current.Append(element);
            currentOctets += octets;
        }
        // The last chunk is always added, so an empty line still gives one (empty) line.
        chunks.Add(current.ToString());
        return string.Join("\r\n ", chunks);
    }
}
