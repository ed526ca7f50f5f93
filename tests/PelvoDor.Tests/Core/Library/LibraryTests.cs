/*
 * Follows recordings from the folder through the library. The start lists the Ogg files named by
 * the recording pattern, and a sync notices a file that was deleted. Edits to title, notes, tags
 * and speaker names survive a reopen, and trashing hands the file to the shell and drops the
 * recording.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Library;

public sealed class LibraryTests : LibraryFixture
{
    [Fact]
    public async Task FolderRecordingsAreListedKeptAndTrashed()
    {
        var call = Record("rec-2026-03-05_14-30-00-Zoom Call.ogg", seconds: 2, notes: "Bring the slides");
        var manual = Record("rec-2026-03-04_09-00-00.ogg");
        File.WriteAllText(Path.Combine(Recordings, "list.txt"), "not a recording");
        var library = Open();
        await library.StartAsync();

        // Recordings are listed newest first, and the text file is not listed at all.
        Assert.Equal(["rec-2026-03-05_14-30-00-Zoom Call.ogg", "rec-2026-03-04_09-00-00.ogg"],
            library.Recordings.Select(recording => recording.FileName));
        var zoom = library.Recordings[0];
        Assert.Equal(Local(2026, 3, 5, 14, 30), zoom.StartedAt);
        Assert.Equal(("Zoom Call", true, "Bring the slides"), (zoom.SourceLabel, zoom.AutoStarted, zoom.Notes));
        Assert.InRange(zoom.Duration ?? 0, 1.95, 2.05);
        // After the start the notes file is gone from the folder, while its text is held on the
        // recording.
        Assert.False(File.Exists(Path.ChangeExtension(call, ".notes.txt")));
        Assert.Equal(("Manual", false), (library.Recordings[1].SourceKey, library.Recordings[1].AutoStarted));

        File.Delete(manual);
        await library.SyncFolderAsync();
        // The deleted file's recording leaves the list, but it can still be looked up by file
        // name, marked as missing.
        Assert.Equal([zoom.Id], library.Recordings.Select(recording => recording.Id));
        Assert.True(library.Recording(Path.GetFileName(manual))!.FileMissing);

        Transcribe(zoom, (TranscriptChannel.Them, 0, 1, 2, "Hello"), (TranscriptChannel.Them, 1, 3, 4, "Hi"),
            (TranscriptChannel.Me, null, 5, 6, "Welcome"));
        library.Save(library.Recording(zoom.RowID)! with { Title = "Budget", Notes = "Call back on Friday" });
        library.AddTag(" budget ", library.Recording(zoom.RowID)!);
        library.AddTag("Q2", library.Recording(zoom.RowID)!);
        library.AddTag("BUDGET", library.Recording(zoom.RowID)!);
        library.SetSpeakerName(" Ana ", 1, library.Recording(zoom.RowID)!);

        library = Reopen(library);
        var kept = library.Recording(zoom.RowID)!;
        Assert.Equal(("Budget", "Call back on Friday"), (kept.Title, kept.Notes));
        // Tags are trimmed, and a tag that differs only in case from one already present is
        // dropped, so BUDGET is not added.
        Assert.Equal(["budget", "Q2"], kept.Tags!);
        Assert.Equal(["Speaker 1", "Ana", "Me"], library.Segments(kept).Select(segment => kept.ExportLabel(segment, false)));

        await library.TrashAsync(kept);
        Assert.Equal([call], Shell.Trashed);
        Assert.Null(library.Recording(zoom.RowID));
        Assert.Empty(library.Recordings);
    }
}
