/*
 * Renders one recording and its transcript segments as plain text, Markdown, SRT subtitles, CSV or
 * JSON. Render picks one private property by format, and each property rebuilds its whole output
 * from Recording, Segments and Agreements on every read. The text, Markdown, SRT and CSV outputs
 * use localized speaker labels and localized headings. JSON uses non-localized labels and fixed
 * keys.
 */
using System.Globalization;
using System.Text.Json;

namespace PelvoDor.Core;

public sealed record TranscriptExport(
    Recording Recording,
    IReadOnlyList<TranscriptSegment> Segments
)
{
    public IReadOnlyList<Agreement> Agreements { get; init; } = [];
    /// <summary>
    /// Any format value without its own arm falls through to JSON instead of throwing.
    /// </summary>
    public string Render(TranscriptFormat format) => format switch
    {
        TranscriptFormat.Text => PlainText,
        TranscriptFormat.Markdown => Markdown,
        TranscriptFormat.Srt => Srt,
        TranscriptFormat.Csv => Csv,
        _ => Json
    };
    public string SuggestedFileName(TranscriptFormat format)
        => $"{Strings.SafeFileName(Recording.Heading)}.{format.FileExtension()}";

    /// <summary>
    /// Date and duration line shared by the plain-text and Markdown headers.
    /// </summary>
    private string When => DateText.LongDateShortTime(Recording.StartedAt) + " · " + Recording.DurationText;
    private string Speaker(TranscriptSegment segment) => Recording.ExportLabel(segment, localized: true);

    private string PlainText
    {
        get
        {
            var lines = new List<string> { Recording.Heading, When, "" };
            lines.AddRange(Segments.Select(segment => $"[{Clock.Text(segment.StartTime)}] {Speaker(segment)}: {segment.Text}"));
            return string.Join("\n", lines) + "\n";
        }
    }

    private string Markdown
    {
        get
        {
            var lines = new List<string> { $"# {Recording.Heading}", "", When, "" };
            // Each optional block ends with an empty string, so the joined output keeps one blank
            // line between sections.
            if (Recording.Tags.Count > 0) lines.AddRange([L.T("Tags: {0}", string.Join(", ", Recording.Tags)), ""]);
            if (Recording.SummaryLong is { } summary) lines.AddRange([$"## {L.T("Summary")}", "", summary, ""]);
            // Summary points get no heading of their own and follow the summary directly. Unlike
            // JSON, an empty list is skipped here.
            if (Recording.SummaryPoints is { Count: > 0 } points)
                lines.AddRange([.. points.Select(point => $"- {point}"), ""]);
            if (Recording.SummaryDecisions is { } decisions)
                lines.AddRange([$"## {L.T("Decisions")}", "", .. decisions.Select(decision => decision.Markdown), ""]);
            if (Recording.SummaryActions is { } actions)
                lines.AddRange([$"## {L.T("Action items")}", "", .. actions.Select(action => action.Markdown), ""]);
            if (Agreements.Count > 0)
            {
                lines.AddRange([$"## {L.T("Agreed in this call")}", ""]);
                // The time part is added only when present, giving lines such as "- day time:
                // title" or "- day: title".
                lines.AddRange(Agreements.Select(agreement => $"- {agreement.Day}{(agreement.Time is { } time ? $" {time}" : "")}: {agreement.Title}"));
                lines.Add("");
            }
            lines.AddRange([$"## {L.T("Transcript")}", ""]);
            // The two trailing spaces are a Markdown hard line break, so each segment renders on
            // its own line rather than merging into one paragraph.
            lines.AddRange(Segments.Select(segment => $"**{Speaker(segment)}** [{Clock.Text(segment.StartTime)}]: {segment.Text}  "));
            return string.Join("\n", lines) + "\n";
        }
    }

    /// <summary>
    /// Cues are numbered from 1. The end time is raised to at least start plus 0.5 s, so a segment
    /// starting and ending at 3.0 gets an end of 3.5. Joining with "\n" after each cue's own "\n"
    /// leaves the blank line that separates SRT cues.
    /// </summary>
    private string Srt => string.Join("\n", Segments.Select((segment, index) =>
        string.Create(CultureInfo.InvariantCulture, $"{index + 1}\n{SrtClock(segment.StartTime)} --> {SrtClock(Math.Max(segment.EndTime, segment.StartTime + 0.5))}\n")
        + Speaker(segment) + ": " + segment.Text + "\n"));

    private static string SrtClock(double time)
    {
        // Seconds are rounded to whole milliseconds, away from zero on ties. For example,
        // 3725.4567 s becomes 3725457 ms and formats as 01:02:05,457.
        long milliseconds = (long)Math.Round(time * 1000, MidpointRounding.AwayFromZero);
        return string.Create(CultureInfo.InvariantCulture, $"{milliseconds / 3600000:00}:{milliseconds / 60000 % 60:00}:{milliseconds / 1000 % 60:00},{milliseconds % 1000:000}");
    }

    private string Csv
    {
        get
        {
            string[] header = [L.T("Time"), L.T("Speaker"), L.T("Text"), L.T("Start seconds"), L.T("End seconds")];
            var rows = Segments.Select(segment => new[]
            {
                Clock.Text(segment.StartTime), Speaker(segment), segment.Text,
                Strings.FixedTwoDecimals(segment.StartTime), Strings.FixedTwoDecimals(segment.EndTime)
            });
            // The header and the data rows pass through the same field escaping.
            IEnumerable<string> lines = ((string[][])[header, .. rows]).Select(row => string.Join(",", row.Select(CsvField)));
            // The leading byte order mark marks the output as UTF-8. Rows end in CRLF, as CSV
            // convention expects.
            return "\uFEFF" + string.Join("\r\n", lines) + "\r\n";
        }
    }

    /// <summary>
    /// A field is quoted only if it holds a comma, a quote or a line or page break character. Inner
    /// quotes are doubled, so say "hi" becomes "say ""hi""".
    /// </summary>
    private static string CsvField(string value)
        => value.Any(character => character is ',' or '"' or '\r' or '\n' or '\v' or '\f' or '\u0085' or '\u2028' or '\u2029') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    private string Json
    {
        get
        {
            // Title, start time and transcript are always written. The keys below are added only
            // when their value exists, so absent data is omitted rather than written as null.
            var document = new Dictionary<string, object?>
            {
                ["title"] = Recording.Heading,
                ["started_at"] = DateText.InternetUTC(Recording.StartedAt),
                ["transcript"] = Segments.Select(segment => new Dictionary<string, object?>
                {
                    ["speaker"] = Recording.ExportLabel(segment, localized: false), ["start"] = segment.StartTime,
                    ["end"] = segment.EndTime, ["text"] = segment.Text
                }).ToList()
            };
            if (Recording.Duration is { } duration) document["duration_seconds"] = duration;
            if (Recording.TranscriptLanguage is { } language) document["language"] = language;
            if (Recording.SummaryLong is { } summary) document["summary"] = summary;
            if (Recording.SummaryPoints is { } points) document["points"] = points;
            if (Recording.SummaryDecisions is { } decisions) document["decisions"] = decisions.Select(decision => decision.JsonObject).ToList();
            if (Recording.SummaryActions is { } actions) document["actions"] = actions.Select(action => action.JsonObject).ToList();
            if (Recording.Tags.Count > 0) document["tags"] = Recording.Tags;
            if (Agreements.Count > 0) document["agreements"] = Agreements.Select(agreement => agreement.JsonObject).ToList();
            return JsonText.Pretty(document) + "\n";
        }
    }
}
