namespace PelvoDor.Core;

/// <summary>Pure library-list transforms — filtering, bucketing, and search arithmetic —
/// shared by the desktop app and the server.</summary>
public static partial class LibraryQueries
{
    /// <summary>Whether a recording belongs in the library list: has its source and one of its
    /// tags in the current filters. An empty set is no filter.</summary>
    public static bool PassesFilters(
        Recording recording,
        IReadOnlySet<string> sourceFilter,
        IReadOnlySet<string> tagFilter)
    {
        // With a non-empty tag filter, a recording with no tags is never kept.
        return (sourceFilter.Count == 0 || sourceFilter.Contains(recording.SourceKey))
            && (tagFilter.Count == 0 || recording.Tags.Any(tagFilter.Contains));
    }

    /// <summary>The library kept by the filters, in the order given.</summary>
    public static IReadOnlyList<Recording> Filtered(
        IEnumerable<Recording> recordings,
        IReadOnlySet<string> sourceFilter,
        IReadOnlySet<string> tagFilter) =>
        recordings.Where(recording => PassesFilters(recording, sourceFilter, tagFilter)).ToList();

    /// <summary>The recordings whose local start day is `day`, in the order given. A
    /// recording is only ever in one day, so these partition the library and merge back
    /// without re-sorting.</summary>
    public static IReadOnlyList<Recording> OnDay(
        IEnumerable<Recording> recordings, DateOnly day, LocalCalendar? calendar = null)
    {
        var local = calendar ?? LocalCalendar.Current;
        return recordings.Where(recording => local.Day(recording.StartedAt) == day).ToList();
    }

    /// <summary>The calendar day the empty state should show: today if anything was made today,
    /// otherwise the day of the newest recording — so launching well after a stopped day still
    /// shows it. An empty library is today.</summary>
    public static DateOnly LatestDay(
        IReadOnlyList<Recording> recordings, DateTimeOffset now,
        LocalCalendar? calendar = null)
    {
        var local = calendar ?? LocalCalendar.Current;
        var today = local.Day(now);
        // Only the local day counts here, so a recording made late yesterday doesn't make today
        // the answer.
        if (recordings.Count == 0 || recordings.Any(r => local.Day(r.StartedAt) == today))
        {
            return today;
        }

        // recordings[0] is taken as the newest, so the list must arrive newest first for this
        // fallback to hold.
        return local.Day(recordings[0].StartedAt);
    }

    /// <summary>Every tag in active use, most-used first, ties broken alphabetically. Derived
    /// fresh on every query, so renames and deletions through the editor show up at once.</summary>
    public static IReadOnlyList<string> AllTags(IEnumerable<Recording> recordings) =>
        recordings
            .SelectMany(recording => recording.Tags)
            .GroupBy(tag => tag, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.Key)
            .ToList();

    /// <summary>The new tag list for `recording` with `tag` added, or null when the tag's blank
    /// or the recording already has it. `allTags` supplies the existing spelling's casing, so
    /// typing "topic" onto a "Topic" library can't mint a near-duplicate.</summary>
    public static IReadOnlyList<string>? TagsAdding(
        string tag, Recording recording, IReadOnlyList<string> allTags)
    {
        var added = tag.Trim();
        if (added.Length == 0
            || recording.Tags.Any(existing => Strings.SameIgnoringCase(existing, added)))
        {
            return null;
        }

        // Example: tags ["a"], tag " topic ", allTags ["Topic"] gives ["a", "Topic"].
        var canonical = allTags.FirstOrDefault(existing => Strings.SameIgnoringCase(existing, added));
        return [.. recording.Tags, canonical ?? added];
    }

    /// <summary>The list entry to select once `recording` is removed: the one that slid into the
    /// vacated slot, else the one above, else nothing. `visible` is Library.visible — the masked
    /// list — so the neighbour is one the list was actually showing.</summary>
    public static Recording? NeighbourOf(Recording recording, IReadOnlyList<Recording> visible)
    {
        // Matched by Id rather than reference, so a fresh copy of the same recording is still
        // found.
        var index = visible.ToList().FindIndex(listed => listed.Id == recording.Id);
        if (index < 0)
        {
            return null;
        }

        // Example: visible [A, B, C]; removing B gives C, removing C gives B, removing the only
        // entry A gives null.
        if (index + 1 < visible.Count)
        {
            return visible[index + 1];
        }

        return index > 0 ? visible[index - 1] : null;
    }

    /// <summary>The rows the library list shows for `searchText`: one per recording the filters
    /// keep — carrying its best snippet where the transcript search matched it, in the order of
    /// the filtered list. Empty when the search text is blank.</summary>
    public static IReadOnlyList<SearchResult> SearchResults(
        string searchText,
        IReadOnlyList<Recording> filteredRecordings,
        IReadOnlyList<TranscriptSearchHit> searchHits)
    {
        var trimmed = Strings.TrimWhitespaces(searchText);
        if (trimmed.Length == 0)
        {
            return [];
        }

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // One snippet per recording — its first hit wins (the hits arrive best-match first).
        var snippets = new Dictionary<long, string>();
        foreach (var hit in searchHits)
        {
            // TryAdd, unlike Add, doesn't throw on a repeated row id, so later hits for a
            // recording are simply ignored.
            snippets.TryAdd(hit.Recording.RowID, hit.Snippet);
        }

        // OfType drops any null the projection yields, so a filtered recording can produce no row;
        // order otherwise follows filteredRecordings, not hit rank.
        return filteredRecordings
            .Select(recording => ResultFor(recording, snippets))
            .OfType<SearchResult>()
            .ToList();

        // A recording without a transcript hit is kept when its own text holds every word, ignoring
        // case and accents, as the transcript search does.
        SearchResult? ResultFor(Recording recording, Dictionary<long, string> snippets)
        {
            if (snippets.TryGetValue(recording.RowID, out var snippet))
            {
                return new SearchResult(recording, snippet);
            }
            var text = string.Join(" ", [recording.Heading, recording.Notes, recording.SummaryShort,
                recording.SummaryLong, recording.SourceLabel, .. recording.Tags]);
            var compare = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;
            return words.All(word => compare.IndexOf(text, word,
                System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)
                ? new SearchResult(recording, "") : null;
        }
    }
}
