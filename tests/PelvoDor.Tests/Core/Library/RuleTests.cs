/*
 * Checks three rules kept below the library's surface. Search text is matched as words and never
 * read as FTS5 query syntax. Day boundaries follow the local zone's midnight even when its clock
 * jumps. A database left at an older schema is migrated on open, keeping its rows and making the
 * later tables and columns usable.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Library;

public sealed class RuleTests : LibraryFixture
{
    [Fact]
    public async Task SearchTextIsNeverReadAsFts5Syntax()
    {
        Record("rec-2026-03-05_14-30-00.ogg");
        var library = Open();
        await library.StartAsync();
        Transcribe(library.Recordings[0], (TranscriptChannel.Me, null, 1, 2, "Nothing planned in Zürich, or near it"));

        // Each query contains FTS5 operators or punctuation, yet each still finds the one segment,
        // so NOT, NEAR, quotes, stars and hyphens are all taken as plain text.
        foreach (var query in new[] { "NOT zurich", "\"zurich", "near(zurich)", "zurich*)", "PLANNED-in" })
            Assert.Single(library.SearchTranscripts(query, 5));
        // OR is not treated as an alternative: banana is absent, so nothing matches.
        Assert.Empty(library.SearchTranscripts("zurich OR banana", 5));
        // A query made of punctuation alone finds nothing.
        Assert.Empty(library.SearchTranscripts(" \"-*()^: ", 5));
    }

    [Fact]
    public void DaysEndAtLocalMidnightAcrossClockChanges()
    {
        // Vilnius moves from +02:00 to +03:00 at 03:00 on 29 March 2026.
        var vilnius = new LocalCalendar(TimeZoneInfo.FindSystemTimeZoneById("Europe/Vilnius"));
        var late = DateTimeOffset.Parse("2026-03-28T23:59:00+02:00", CultureInfo.InvariantCulture);
        var midnight = DateTimeOffset.Parse("2026-03-29T00:00:00+02:00", CultureInfo.InvariantCulture);
        Recording[] recordings = [new() { FileName = "b.ogg", StartedAt = midnight, Format = "ogg" },
            new() { FileName = "a.ogg", StartedAt = late, Format = "ogg" }];

        // 23:59 on the 28th belongs to the 28th, so only the midnight recording falls on the 29th.
        Assert.Equal(["b.ogg"], LibraryQueries.OnDay(recordings, new DateOnly(2026, 3, 29), vilnius).Select(recording => recording.FileName));
        Assert.Equal(new Dictionary<DateOnly, int> { [new(2026, 3, 28)] = 1, [new(2026, 3, 29)] = 1 }, ArchiveCalendar.Counts(recordings, vilnius));
        Assert.Equal(new DateOnly(2026, 3, 29), LibraryQueries.LatestDay(recordings, midnight.AddHours(20), vilnius));
        Assert.Equal(midnight, vilnius.StartOfDay(DateTimeOffset.Parse("2026-03-29T23:59:00+03:00", CultureInfo.InvariantCulture)));
        // The clock jumps forward at 03:00, so the 29th lasts 23 hours.
        Assert.Equal(TimeSpan.FromHours(23), vilnius.AddingDays(midnight, 1) - midnight);
        Assert.StartsWith("March 29, 2026 at 12:00", DateText.LongDateShortTime(midnight, vilnius, CultureInfo.GetCultureInfo("en-US")));
        Assert.StartsWith("March 28, 2026 at 11:59", DateText.LongDateShortTime(late, vilnius, CultureInfo.GetCultureInfo("en-US")));
        // Midnight at +02:00 is 22:00 UTC on the 28th.
        Assert.Equal(("2026-03-28T22:00:00Z", "20260328T220000Z"), (DateText.InternetUTC(midnight), DateText.CompactUTC(midnight)));
    }

    [Fact]
    public void AnOlderDatabaseIsMigratedKeepingItsRows()
    {
        AppDatabase.OpenShared(Data).Dispose();
        // Pooling=False makes the connection close for real on dispose, so no pooled handle stays
        // on the file that the library opens next.
        using (var old = new SqliteConnection($"Data Source={Path.Combine(Data, AppDatabase.FileName)};Pooling=False"))
        {
            old.Open();
            void Run(string sql)
            {
                using var command = old.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            // The file as the fourth version left it: today's, less what the later migrations made.
            foreach (var column in new[] { "summaryDecisions", "summaryActions", "speakers" })
                Run($"ALTER TABLE recording DROP COLUMN {column}");
            Run("ALTER TABLE transcriptSegment DROP COLUMN speaker");
            Run("DROP TABLE agreement");
            Run("CREATE TABLE transcriptEmbedding (id INTEGER PRIMARY KEY)");
            // Deleting the migration rows from 'v5' on makes the library run those migrations
            // again.
            Run("DELETE FROM grdb_migrations WHERE identifier >= 'v5'");
            // The old database wrote its dates as epoch seconds.
            Run("INSERT INTO recording (fileName, startedAt, duration, format, sizeBytes, transcriptStatus) " +
                "VALUES ('rec-2026-03-05_14-30-00.ogg', 1772721000, 60, 'ogg', 1000, 'done')");
            Run("INSERT INTO transcriptSegment (recordingId, channel, startTime, endTime, text) VALUES (1, 0, 1, 2, 'Senas įrašas')");
        }

        var library = Open();
        // The library opened the migrated file, not a temporary database.
        Assert.False(Database.IsTemporary);
        var kept = Assert.Single(library.Recordings);
        Assert.Equal((DateTimeOffset.FromUnixTimeSeconds(1772721000), 0, TranscriptStatus.Done), (kept.StartedAt, kept.Tags!.Count, kept.TranscriptStatus));
        // The old text is found by a query that differs from it only in case and accents.
        Assert.Equal(kept.Id, Assert.Single(library.SearchTranscripts("senas IRASAS", 5)).Recording.Id);

        Database.SaveSummary(new CallSummary("Old", "An old call.")
        {
            Agreements = [new Agreement { RecordingId = 0, Title = "Call back", Kind = AgreementKind.Reminder, Day = "2026-03-06" }],
        }, "model", kept.RowID);
        // The agreement table dropped above exists again and stores agreements.
        Assert.Equal("Call back", Assert.Single(library.Agreements(kept)).Title);
        Transcribe(kept, (TranscriptChannel.Them, 0, 1, 2, "One"), (TranscriptChannel.Them, 1, 3, 4, "Two"));
        kept = library.Recording(kept.RowID)!;
        // The speaker column dropped above labels speaker turns again.
        Assert.Equal(["Speaker 1", "Speaker 2"], library.Segments(kept).Select(segment => kept.ExportLabel(segment, false)));
    }
}
