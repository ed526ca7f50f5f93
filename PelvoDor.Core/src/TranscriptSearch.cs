/*
 * Finds the places where a query occurs in transcript segment text, ignoring case, accents and
 * character width. It also finds which segment is being spoken at a playback time. Matches trims
 * the query and tags each range found by Ranges with its segment index. SpokenSegment
 * binary-searches and assumes segments are sorted by StartTime.
 */
using System.Globalization;

namespace PelvoDor.Core;

public sealed record TranscriptMatch(int Segment, int Start, int Length)
{
    public string Of(string text) => text.Substring(Start, Length);
}

public static class TranscriptSearch
{
    public const CompareOptions Options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth;

    public static IReadOnlyList<TranscriptMatch> Matches(string query, IReadOnlyList<TranscriptSegment> segments)
    {
        string trimmed = query.Trim();
        // A blank or whitespace-only query matches nothing.
        if (trimmed.Length == 0) return [];
        return segments.SelectMany((segment, index) => Ranges(trimmed, segment.Text).Select(range => new TranscriptMatch(index, range.Start, range.Length))).ToList();
    }

    public static IReadOnlyList<(int Start, int Length)> Ranges(string query, string text)
    {
        var result = new List<(int Start, int Length)>();
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        int search = 0;
        while (search < text.Length)
        {
            // The matched length can differ from the query length under these options, so the
            // returned length is used instead of query.Length.
            int found = compare.IndexOf(text.AsSpan(search), query.AsSpan(), Options, out int matchedLength);
            // Stopping on a zero-length match keeps the loop from repeating at the same position.
            if (found < 0 || matchedLength == 0) break;
            result.Add((search + found, matchedLength));
            // Searching resumes after the match, so the ranges never overlap.
            search += found + matchedLength;
        }
        return result;
    }

    public static int? SpokenSegment(double time, IReadOnlyList<TranscriptSegment> segments)
    {
        int low = 0, high = segments.Count;
        while (low < high)
        {
            int middle = (low + high) / 2;
            // Finds the last segment starting no later than time plus 0.05 s. With starts 0, 2 and
            // 5 and time 1.96, this returns segment 1.
            if (segments[middle].StartTime <= time + 0.05) low = middle + 1; else high = middle;
        }
        // Null means the time is before the first segment, or the list is empty.
        return low > 0 ? low - 1 : null;
    }
}

public sealed record TranscriptSearchHit(TranscriptSegment Segment, Recording Recording, string Snippet)
{
    /// <summary>
    /// A segment without an Id reports 0.
    /// </summary>
    public long Id => Segment.Id ?? 0;
}
