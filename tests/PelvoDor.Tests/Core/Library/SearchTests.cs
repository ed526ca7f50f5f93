/*
 * Searches and filters the three recordings built by LibraryAsync. Transcript search needs every
 * word within one segment and ignores case and accents. List filters combine a source filter with
 * a tag filter, and the list's search also matches titles while honouring both filters.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Library;

public sealed class SearchTests : LibraryFixture
{
    // Two calls on 5 March (Zoom, tagged budget) and one manual call on 6 March.
    async Task<(LibraryStore, Recording Zoom, Recording Phone, Recording Manual)> LibraryAsync()
    {
        Record("rec-2026-03-05_09-00-00-Zoom.ogg");
        Record("rec-2026-03-05_23-30-00-Phone.ogg");
        Record("rec-2026-03-06_00-30-00.ogg");
        var library = Open();
        await library.StartAsync();
        // The library lists newest first, so the manual call from the 6th comes first and the
        // 09:00 Zoom call comes last.
        var (manual, phone, zoom) = (library.Recordings[0], library.Recordings[1], library.Recordings[2]);
        Transcribe(zoom, (TranscriptChannel.Them, 0, 4, 6, "Susitikimas Zürich mieste penktadienį"),
            (TranscriptChannel.Them, 1, 7, 8, "Nothing else"), (TranscriptChannel.Me, null, 65, 70, "Zurich suits me"));
        Transcribe(phone, (TranscriptChannel.Them, null, 2, 3, "ZÜRICH is cold"));
        library.AddTag("budget", library.Recording(zoom.RowID)!);
        library.Save(manual with { Title = "Zurich plans" });
        // Recordings changed above are looked up again, so the tuple carries their saved title and
        // tags.
        return (library, library.Recording(zoom.RowID)!, phone, library.Recording(manual.RowID)!);
    }

    [Fact]
    public async Task TranscriptsAreFoundByAllWordsIgnoringAccentsAndCase()
    {
        var (library, zoom, phone, _) = await LibraryAsync();

        // Only the first Zoom turn holds all three words, and penktadieni matches penktadienį with
        // the accent ignored.
        var hit = Assert.Single(library.SearchTranscripts("zurich SUSITIKIMAS penktadieni", 10));
        Assert.Equal((zoom.Id, "Speaker 1", 4.0), (hit.Recording.Id, hit.Recording.ExportLabel(hit.Segment, false), hit.Segment.StartTime));
        // Each matched word is wrapped in «» in its stored spelling.
        Assert.Equal("«Susitikimas» «Zürich» mieste «penktadienį»", hit.Snippet);

        // The hits are sorted by label, so the assertion does not depend on hit order. The phone
        // turn has no speaker, so it shows as Them.
        Assert.Equal([(zoom.Id, "Me"), (zoom.Id, "Speaker 1"), (phone.Id, "Them")], library.SearchTranscripts("zürich", 10)
            .Select(found => (found.Recording.Id, found.Recording.ExportLabel(found.Segment, false))).OrderBy(found => found.Item2));
        Assert.Empty(library.SearchTranscripts("zurich banana", 10));
    }

    [Fact]
    public async Task ListsFilterBySourceAndTags()
    {
        var (library, zoom, phone, manual) = await LibraryAsync();
        var all = library.Recordings;
        HashSet<string> none = [];
        static HashSet<string> Set(params string[] items) => [.. items];

        // Sources combine as either-or, a tag filter and a source filter must both hold, and an
        // empty set filters nothing.
        Assert.Equal([manual.Id, phone.Id], LibraryQueries.Filtered(all, Set("Phone", "Manual"), none).Select(recording => recording.Id));
        Assert.Equal([zoom.Id], LibraryQueries.Filtered(all, none, Set("budget")).Select(recording => recording.Id));
        Assert.Empty(LibraryQueries.Filtered(all, Set("Phone"), Set("budget")));

        // The list's search: transcript hits carry their snippet, a title match has none.
        var results = library.SearchResults(" zurich ", none, none);
        Assert.Equal([(manual.Id, ""), (phone.Id, "«ZÜRICH» is cold")], results.Where(result => result.Recording.Id != zoom.Id)
            .Select(result => (result.Recording.Id, result.Snippet)));
        Assert.Equal([zoom.Id], library.SearchResults("zurich", none, Set("budget")).Select(result => result.Recording.Id));
        Assert.Empty(library.SearchResults("zurich", Set("Manual"), Set("budget")));
    }
}
