/*
 * Stores recordings, their transcript segments and their agreements in one SQLite connection, with
 * an FTS5 index over segment text that triggers keep in step. Summaries, speakers and tags are
 * serialised through DatabaseJson into text columns on the recording row. Open, InMemory and
 * OpenShared all connect with foreign keys on and run every catalogue migration not yet recorded
 * before returning the instance. All later work goes through Read or Write, which share one lock.
 * Write wraps its body in a transaction, and the body flags through Access whether a recording
 * changed, so RecordingsChanged fires after the commit. Rows are read by column name through Row,
 * which maps SQLite's stored types to nullable model values and throws InvalidDataException when a
 * required value is absent.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PelvoDor.Core;

/// <summary>
/// The app's single store: the recordings, their transcripts and call agreements,
/// and the full-text search index over them, kept in one SQLite file opened in WAL mode.
/// </summary>
public sealed class AppDatabase : IDisposable
{
    /// <summary>The folder the file lives in.</summary>
    public const string FolderName = "PelvoDor";

    /// <summary>The file's name within that folder.</summary>
    public const string FileName = "recorder.sqlite";

    /// <summary>The migrations, in order, applied to every database this type opens.</summary>
    internal static readonly IReadOnlyList<(string identifier, string[] statements)> Migrations =
    [
        (
            identifier: "v1 recordings, transcripts, embeddings",
            statements:
            [
                """
                CREATE TABLE "recording" ("id" INTEGER PRIMARY KEY AUTOINCREMENT, "fileName" TEXT NOT NULL UNIQUE, "startedAt" DATETIME NOT NULL, "duration" DOUBLE, "sourceLabel" TEXT, "sourceBundleID" TEXT, "autoStarted" BOOLEAN NOT NULL DEFAULT 0, "format" TEXT NOT NULL, "sizeBytes" INTEGER NOT NULL DEFAULT 0, "title" TEXT, "notes" TEXT, "transcriptStatus" TEXT NOT NULL DEFAULT 'none', "transcriptLanguage" TEXT, "transcriptModel" TEXT, "fileMissing" BOOLEAN NOT NULL DEFAULT 0)
                """,
                """CREATE INDEX "recording_on_startedAt" ON "recording"("startedAt")""",
                """
                CREATE TABLE "transcriptSegment" ("id" INTEGER PRIMARY KEY AUTOINCREMENT, "recordingId" INTEGER NOT NULL REFERENCES "recording"("id") ON DELETE CASCADE, "channel" INTEGER NOT NULL, "startTime" DOUBLE NOT NULL, "endTime" DOUBLE NOT NULL, "text" TEXT NOT NULL, "confidence" DOUBLE)
                """,
                """CREATE INDEX "transcriptSegment_on_recordingId" ON "transcriptSegment"("recordingId")""",
                """CREATE INDEX "transcriptSegment_timeline" ON "transcriptSegment"("recordingId", "startTime")""",
                """CREATE VIRTUAL TABLE "transcriptSegment_ft" USING fts5(text, tokenize='''unicode61'' ''remove_diacritics'' ''2''', content='transcriptSegment', content_rowid='id')""",
                """
                CREATE TRIGGER "__transcriptSegment_ft_ai" AFTER INSERT ON "transcriptSegment" BEGIN
                    INSERT INTO "transcriptSegment_ft"("rowid", "text") VALUES (new."id", new."text");
                END
                """,
                """
                CREATE TRIGGER "__transcriptSegment_ft_ad" AFTER DELETE ON "transcriptSegment" BEGIN
                    INSERT INTO "transcriptSegment_ft"("transcriptSegment_ft", "rowid", "text") VALUES('delete', old."id", old."text");
                END
                """,
                """
                CREATE TRIGGER "__transcriptSegment_ft_au" AFTER UPDATE ON "transcriptSegment" BEGIN
                    INSERT INTO "transcriptSegment_ft"("transcriptSegment_ft", "rowid", "text") VALUES('delete', old."id", old."text");
                    INSERT INTO "transcriptSegment_ft"("rowid", "text") VALUES (new."id", new."text");
                END
                """,
                """INSERT INTO "transcriptSegment_ft"("transcriptSegment_ft") VALUES('rebuild')""",
                """
                CREATE TABLE "transcriptEmbedding" ("id" INTEGER PRIMARY KEY AUTOINCREMENT, "recordingId" INTEGER NOT NULL REFERENCES "recording"("id") ON DELETE CASCADE, "startSegmentId" INTEGER REFERENCES "transcriptSegment"("id") ON DELETE SET NULL, "endSegmentId" INTEGER REFERENCES "transcriptSegment"("id") ON DELETE SET NULL, "startTime" DOUBLE NOT NULL, "endTime" DOUBLE NOT NULL, "text" TEXT NOT NULL, "model" TEXT NOT NULL, "dimensions" INTEGER NOT NULL, "vector" BLOB NOT NULL)
                """,
                """CREATE INDEX "transcriptEmbedding_on_recordingId" ON "transcriptEmbedding"("recordingId")""",
                """CREATE INDEX "transcriptEmbedding_model" ON "transcriptEmbedding"("model", "recordingId")""",
            ]),
        (
            identifier: "v2 call summaries",
            statements:
            [
                """ALTER TABLE "recording" ADD COLUMN "summaryShort" TEXT""",
                """ALTER TABLE "recording" ADD COLUMN "summaryLong" TEXT""",
                """ALTER TABLE "recording" ADD COLUMN "summaryModel" TEXT""",
            ]),
        (
            identifier: "v3 topics, points and tags",
            statements:
            [
                """ALTER TABLE "recording" ADD COLUMN "summaryTopic" TEXT""",
                """ALTER TABLE "recording" ADD COLUMN "summaryPoints" TEXT""",
                """ALTER TABLE "recording" ADD COLUMN "tags" TEXT NOT NULL DEFAULT '[]'""",
            ]),
        (
            identifier: "v4 transcription jobs",
            statements:
            [
                """ALTER TABLE "recording" ADD COLUMN "transcriptJobID" TEXT""",
                """ALTER TABLE "recording" ADD COLUMN "transcriptJobStartedAt" DATETIME""",
                """ALTER TABLE "recording" ADD COLUMN "transcriptJobPolls" INTEGER NOT NULL DEFAULT 0""",
            ]),
        (
            identifier: "v5 drop embeddings",
            statements:
            [
                """DROP TABLE "transcriptEmbedding" """,
            ]),
        (
            identifier: "v6 agreements",
            statements:
            [
                """
                CREATE TABLE "agreement" ("id" INTEGER PRIMARY KEY AUTOINCREMENT, "recordingId" INTEGER NOT NULL REFERENCES "recording"("id") ON DELETE CASCADE, "title" TEXT NOT NULL, "kind" TEXT NOT NULL, "owner" TEXT, "day" TEXT NOT NULL, "time" TEXT, "durationMinutes" INTEGER, "quote" TEXT, "atSeconds" DOUBLE, "status" TEXT NOT NULL DEFAULT 'suggested')
                """,
                """CREATE INDEX "agreement_on_recordingId" ON "agreement"("recordingId")""",
            ]),
        (
            identifier: "v7 decisions and actions",
            statements:
            [
                """ALTER TABLE "recording" ADD COLUMN "summaryDecisions" TEXT""",
                """ALTER TABLE "recording" ADD COLUMN "summaryActions" TEXT""",
            ]),
        (
            identifier: "v8 speakers",
            statements:
            [
                """ALTER TABLE "transcriptSegment" ADD COLUMN "speaker" INTEGER""",
                """ALTER TABLE "recording" ADD COLUMN "speakers" TEXT""",
            ]),
    ];

    /// <summary>The columns a recording row is read and written through, in storage order.</summary>
    private const string RecordingColumns = "fileName, startedAt, duration, sourceLabel, sourceBundleID, autoStarted, format, sizeBytes, title, notes, transcriptStatus, transcriptLanguage, transcriptModel, fileMissing, summaryShort, summaryLong, summaryModel, summaryTopic, summaryPoints, summaryDecisions, summaryActions, speakers, tags, transcriptJobID, transcriptJobStartedAt, transcriptJobPolls";

    /// <summary>The columns a transcript segment row is read and written through.</summary>
    private const string SegmentColumns = "recordingId, channel, speaker, startTime, endTime, text";

    /// <summary>The columns an agreement row is read and written through.</summary>
    private const string AgreementColumns = "recordingId, title, kind, owner, day, time, durationMinutes, quote, atSeconds, status";

    /// <summary>
    /// Lists id as well as every column. A recording with a null Id binds SQL NULL, so
    /// AUTOINCREMENT assigns the next id, while one carrying an Id keeps it. Each name in
    /// RecordingColumns needs a matching $-parameter in Arguments(Recording); for example
    /// "fileName, startedAt" yields the values list "$id, $fileName, $startedAt".
    /// </summary>
    private static readonly string RecordingInsert =
        $"INSERT INTO recording (id, {RecordingColumns}) VALUES ($id, {Placeholders(RecordingColumns)})";

    /// <summary>
    /// Sets every column in RecordingColumns and leaves id to the WHERE clause, so an update
    /// rewrites the whole row. Callers therefore pass a full record, built with a with-expression
    /// on the fetched one.
    /// </summary>
    private static readonly string RecordingUpdate =
        $"UPDATE recording SET {Assignments(RecordingColumns)} WHERE id = $id";

    /// <summary>
    /// The one open connection every operation uses. A connection holds one transaction at a time,
    /// so all access goes through the gate below.
    /// </summary>
    private readonly SqliteConnection connection;

    /// <summary>
    /// Serialises Read, Write and AppliedMigrations, so a body's statements, and the
    /// last_insert_rowid it reads, never interleave with another thread's.
    /// </summary>
    private readonly Lock gate = new();

    private AppDatabase(SqliteConnection connection, bool isTemporary)
    {
        this.connection = connection;
        IsTemporary = isTemporary;
        try
        {
            // Migration runs before the instance can be used, so every caller sees the full
            // schema.
            Migrate();
        }
        catch
        {
            // Disposed here because no instance will exist to own the connection. The error still
            // reaches the caller, and when it comes through Open a SqliteException lets OpenShared
            // fall back to memory.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Raised after a committed write that changed a recording. Subscribers run on the writing thread.</summary>
    public event Action? RecordingsChanged;

    /// <summary>Whether the store is in memory, lost when the process exits - the fallback for a folder that cannot be written.</summary>
    public bool IsTemporary { get; }

    /// <summary>Opens (creating and migrating, on first use) the database at <paramref name="path"/> for reading and writing.</summary>
    public static AppDatabase Open(string path)
    {
        var connection = Connect(path);
        try
        {
            // WAL lets readers on other connections proceed while this one writes. synchronous
            // NORMAL is its usual pairing: a power loss can drop the last commits but does not
            // corrupt the file. A failure here disposes the connection, since no AppDatabase will
            // own it.
            Run(connection, "PRAGMA journal_mode = WAL");
            Run(connection, "PRAGMA synchronous = NORMAL");
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        return new(connection, isTemporary: false);
    }

    /// <summary>An empty in-memory database, for tests and for the fallback when the shared file cannot be written.</summary>
    public static AppDatabase InMemory(bool isTemporary = false) => new(Connect(":memory:"), isTemporary);

    /// <summary>
    /// The shared database in a folder, falling back to a temporary store when
    /// the folder or its file cannot be used.
    /// </summary>
    public static AppDatabase OpenShared(string folder, IAppLog? log = null)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists. A folder that cannot be
            // made or written surfaces as one of the caught exceptions, and so does a file SQLite
            // cannot open.
            Directory.CreateDirectory(folder);
            return Open(Path.Combine(folder, FileName));
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
        {
            (log ?? NoLog.Instance).Write($"database unavailable, using memory: {error.Message}");
            // The fallback sets IsTemporary so callers can tell the data will not outlive the
            // process. Exceptions of any other type are not caught and reach the caller.
            return InMemory(isTemporary: true);
        }
    }

    /// <summary>
    /// Connections are opened with pooling off, so disposing closes the SQLite handle itself. For
    /// an in-memory store that discards every row.
    /// </summary>
    public void Dispose() => connection.Dispose();

    /// <summary>Whether an error is a database failure - SQLite, a malformed row or JSON, or a lookup by id.</summary>
    public static bool IsDatabaseError(Exception error) =>
        error is SqliteException or InvalidDataException or JsonException or RecordNotFoundException;

    private static SqliteConnection Connect(string dataSource)
    {
        // Foreign keys are switched on per connection, which makes the REFERENCES checks and ON
        // DELETE CASCADE clauses take effect. A ":memory:" data source gives each connection its
        // own private database, which this single connection owns.
        var builder = new SqliteConnectionStringBuilder { DataSource = dataSource, ForeignKeys = true, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>Runs a statement too plain to parameterise: the pragmas and the migration catalogue's own definitions.</summary>
    private static void Run(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    // Runs one migration in a transaction with foreign key enforcement switched off,
    // records it, and fails it if it leaves a foreign key violation behind.
    private void RunWithDeferredForeignKeyChecks(string identifier, string[] statements)
    {
        // Set before the transaction begins because SQLite ignores a change to foreign_keys inside
        // one. With enforcement off, a migration can drop or rebuild a referenced table without
        // checks or cascades firing partway through.
        Run(connection, "PRAGMA foreign_keys = OFF");
        try
        {
            // The statements, the migration's record and the check share this transaction. If
            // anything throws, disposing it uncommitted rolls them all back, so the migration runs
            // again on the next open.
            using var transaction = connection.BeginTransaction();
            foreach (var statement in statements)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Trimming and unifying line endings turns each raw string literal into one
                // statement with plain newlines, whatever line endings the source carries.
                command.CommandText = statement.Trim().ReplaceLineEndings("\n");
                command.ExecuteNonQuery();
            }

            using (var record = connection.CreateCommand())
            {
                record.Transaction = transaction;
                // Recorded in the same transaction, so a migration is never marked applied without
                // its changes, nor applied without its mark.
                record.CommandText = "INSERT INTO grdb_migrations (identifier) VALUES ($identifier)";
                record.Parameters.AddWithValue("$identifier", identifier);
                record.ExecuteNonQuery();
            }

            using (var check = connection.CreateCommand())
            {
                check.Transaction = transaction;
                // foreign_key_check returns one row per violating row, with the table name first.
                // With enforcement off, this is where a broken reference left by the statements is
                // caught, and the throw below rolls the migration back before commit.
                check.CommandText = "PRAGMA foreign_key_check";
                using var violations = check.ExecuteReader();
                if (violations.Read())
                {
                    throw new SqliteException(
                        $"Migration \"{identifier}\" left a foreign key violation in {violations.GetString(0)}.",
                        SQLitePCL.raw.SQLITE_CONSTRAINT);
                }
            }

            transaction.Commit();
        }
        finally
        {
            // Runs after either commit or rollback, so enforcement is back on for every later
            // operation even when the migration failed.
            Run(connection, "PRAGMA foreign_keys = ON");
        }
    }

    /// <summary>Runs a body that reads, under the lock every operation shares.</summary>
    internal T Read<T>(Func<Access, T> body)
    {
        // Reads get an Access with no transaction, so each statement runs in SQLite's implicit
        // one. Holding the gate keeps a Write through this instance from committing between the
        // fetches of one body.
        using (gate.EnterScope())
        {
            return body(new(connection, null));
        }
    }

    /// <summary>Runs a body in one transaction, then reports the change, under the lock every operation shares.</summary>
    internal void Write(Action<Access> body) => Write(access =>
    {
        // Adapts an action body to the generic Write by returning a dummy value, so both forms
        // share one transaction and notification path.
        body(access);
        return 0;
    });

    /// <summary>Runs a body in one transaction and returns its result, then reports the change, under the lock every operation shares.</summary>
    internal T Write<T>(Func<Access, T> body)
    {
        T result;
        var changed = false;
        using (gate.EnterScope())
        {
            // If the body throws, Commit is never reached, and disposing the transaction rolls
            // back every statement the body made. The exception then leaves Write and no event is
            // raised.
            using var transaction = connection.BeginTransaction();
            var access = new Access(connection, transaction);
            result = body(access);
            transaction.Commit();
            // The flag is read only after Commit succeeds, so a failed commit never signals a
            // change.
            changed = access.RecordingsChanged;
        }
        // Raised after the lock is released. A subscriber that reads the store back sees the
        // committed rows and does not hold up other callers while it works.
        if (changed)
        {
            RecordingsChanged?.Invoke();
        }
        return result;
    }

    private void Migrate()
    {
        // The bookkeeping table is created first. On an empty file it starts empty, so the whole
        // catalogue runs in order.
        Run(connection, "CREATE TABLE IF NOT EXISTS grdb_migrations (identifier TEXT NOT NULL PRIMARY KEY)");
        var applied = AppliedMigrations();
        // Migrations run in catalogue order and are matched by identifier only. A new migration
        // goes at the end, and an existing identifier must keep its exact text. An unrecognised
        // identifier reruns its statements on a database that already has their effect, where
        // CREATE TABLE or ADD COLUMN fails.
        foreach (var (identifier, statements) in Migrations)
        {
            if (!applied.Contains(identifier))
            {
                RunWithDeferredForeignKeyChecks(identifier, statements);
            }
        }
    }

    /// <summary>The migrations already recorded in the database, oldest first.</summary>
    internal IReadOnlyList<string> AppliedMigrations()
    {
        using (gate.EnterScope())
        {
            using var command = connection.CreateCommand();
            // Ordered by rowid, which follows insertion order here, so the list reads oldest
            // first.
            command.CommandText = "SELECT identifier FROM grdb_migrations ORDER BY rowid";
            using var reader = command.ExecuteReader();
            var identifiers = new List<string>();
            while (reader.Read())
            {
                identifiers.Add(reader.GetString(0));
            }
            return identifiers;
        }
    }

    /// <summary>Inserts a recording, or fills in what is known of one already there, returning it with its id.</summary>
    public Recording SaveRecording(Recording recording) => Write(access =>
    {
        // Matching on fileName, which the schema keeps unique, makes saving the same file twice
        // update one row instead of failing the UNIQUE constraint.
        var existing = FetchRecording(access, recording.FileName);
        if (existing is not null)
        {
            // Everything else stays as stored; the notes are only filled in when there are none yet.
            var updated = existing with
            {
                SizeBytes = recording.SizeBytes,
                Duration = recording.Duration ?? existing.Duration,
                FileMissing = false,
                Notes = existing.Notes ?? recording.Notes,
            };
            // The merged record keeps the stored Id, title, tags and summaries; the caller's
            // values for those are ignored. For example, stored Duration 61.5 with incoming null
            // stays 61.5. Incoming Notes "x" fills a stored null but not a stored "y".
            Update(access, updated);
            return updated;
        }
        // A new file goes in with whatever Id the record carries, and Insert reads the row id
        // back, so a null Id returns filled in.
        return Insert(access, recording);
    });

    /// <summary>Records what is now known of a recording's file - its size and duration.</summary>
    public void SetFile(long sizeBytes, double duration, long recordingID) =>
        Modify(recordingID, recording => recording with { SizeBytes = sizeBytes, Duration = duration, FileMissing = false });

    /// <summary>Stores the title and notes that travel with a recording's file.</summary>
    public void SetTitleAndNotes(string title, string notes, long recordingID) =>
        Modify(recordingID, recording => recording with { Title = title, Notes = notes });

    /// <summary>Removes a recording and, through the relationship, its transcript and agreements.</summary>
    public void DeleteRecording(long id) => Write(access =>
    {
        // Execute returns the number of rows deleted, so an unknown id changes nothing and raises
        // no event. With foreign keys on, the cascade removes the recording's segments and
        // agreements in the same statement.
        if (access.Execute("DELETE FROM recording WHERE id = $id", ("$id", id)) > 0)
        {
            access.RecordingsChanged = true;
        }
    });

    /// <summary>
    /// Returns null when no row has that exact file name, rather than throwing.
    /// </summary>
    public Recording? Recording(string fileName) => Read(access => FetchRecording(access, fileName));

    /// <summary>
    /// A missing id gives null here, whereas Update throws RecordNotFoundException.
    /// </summary>
    public Recording? Recording(long id) => Read(access => FetchRecording(access, id));

    /// <summary>The file names the database holds rows for, whether or not the file is still there.</summary>
    public IReadOnlySet<string> KnownFileNames() => Read(access =>
        access.Fetch("SELECT fileName FROM recording", row => row.Required(row.Text("fileName"), "fileName")).ToHashSet(StringComparer.Ordinal));

    /// <summary>Flags or clears <c>fileMissing</c> against the folder's current contents, which are the names in <paramref name="except"/>.</summary>
    public void MarkMissing(IReadOnlySet<string> except) => Write(access =>
    {
        // Reads every row, missing ones included, and writes only rows whose flag flips. For
        // example, with except {"a.m4a"} and rows a.m4a (flagged) and b.m4a (unflagged), a is
        // cleared and b is flagged. A run where nothing flips raises no event.
        foreach (var recording in access.Fetch("SELECT * FROM recording", ReadRecording))
        {
            var missing = !except.Contains(recording.FileName);
            if (recording.FileMissing != missing)
            {
                Update(access, recording with { FileMissing = missing });
            }
        }
    });

    /// <summary>The recordings whose files are still there, newest first.</summary>
    public IReadOnlyList<Recording> Recordings() => Read(access =>
        access.Fetch("SELECT * FROM recording WHERE fileMissing = 0 ORDER BY startedAt DESC", ReadRecording));

    /// <summary>
    /// Prefixes each column name with $, so "recordingId, channel" becomes "$recordingId,
    /// $channel". The split is on exactly ", ", so the column constants must keep that separator.
    /// </summary>
    private static string Placeholders(string columns) => string.Join(", ", columns.Split(", ").Select(column => $"${column}"));

    /// <summary>
    /// Builds a SET clause the same way: "title, kind" becomes "title = $title, kind = $kind".
    /// </summary>
    private static string Assignments(string columns) => string.Join(", ", columns.Split(", ").Select(column => $"{column} = ${column}"));

    /// <summary>
    /// Binds $id plus every column of RecordingColumns. Dates go through DatabaseDate.Text, the
    /// status through RawValue, and list fields through DatabaseJson. Null lists are stored as
    /// NULL, except Tags, which is always serialised because its column is NOT NULL.
    /// </summary>
    private static (string parameter, object? value)[] Arguments(Recording recording) =>
    [
        ("$id", recording.Id),
        ("$fileName", recording.FileName),
        ("$startedAt", DatabaseDate.Text(recording.StartedAt)),
        ("$duration", recording.Duration),
        ("$sourceLabel", recording.SourceLabel),
        ("$sourceBundleID", recording.SourceBundleID),
        ("$autoStarted", recording.AutoStarted),
        ("$format", recording.Format),
        ("$sizeBytes", recording.SizeBytes),
        ("$title", recording.Title),
        ("$notes", recording.Notes),
        ("$transcriptStatus", recording.TranscriptStatus.RawValue()),
        ("$transcriptLanguage", recording.TranscriptLanguage),
        ("$transcriptModel", recording.TranscriptModel),
        ("$fileMissing", recording.FileMissing),
        ("$summaryShort", recording.SummaryShort),
        ("$summaryLong", recording.SummaryLong),
        ("$summaryModel", recording.SummaryModel),
        ("$summaryTopic", recording.SummaryTopic),
        ("$summaryPoints", recording.SummaryPoints is { } points ? DatabaseJson.Strings(points) : null),
        ("$summaryDecisions", recording.SummaryDecisions is { } decisions ? DatabaseJson.Decisions(decisions) : null),
        ("$summaryActions", recording.SummaryActions is { } actions ? DatabaseJson.Actions(actions) : null),
        ("$speakers", recording.Speakers is { } stored ? DatabaseJson.Speakers(stored) : null),
        ("$tags", DatabaseJson.Strings(recording.Tags)),
        ("$transcriptJobID", recording.TranscriptJobID),
        ("$transcriptJobStartedAt", recording.TranscriptJobStartedAt is { } started ? DatabaseDate.Text(started) : null),
        ("$transcriptJobPolls", recording.TranscriptJobPolls),
    ];

    /// <summary>
    /// Maps a SELECT * row by column name, so column order does not matter but each name must
    /// exist. A missing or NULL required column throws InvalidDataException, as does a status text
    /// FromRawValue maps to null. IsDatabaseError counts that exception as a database failure.
    /// </summary>
    private static Recording ReadRecording(Row row) => new()
    {
        Id = row.Integer("id"),
        FileName = row.Required(row.Text("fileName"), "fileName"),
        StartedAt = row.Required(row.Date("startedAt"), "startedAt"),
        Duration = row.Number("duration"),
        SourceLabel = row.Text("sourceLabel"),
        SourceBundleID = row.Text("sourceBundleID"),
        AutoStarted = row.Flag("autoStarted"),
        Format = row.Required(row.Text("format"), "format"),
        SizeBytes = row.Required(row.Integer("sizeBytes"), "sizeBytes"),
        Title = row.Text("title"),
        Notes = row.Text("notes"),
        TranscriptStatus = row.Required(TranscriptStatusExtensions.FromRawValue(row.Text("transcriptStatus")), "transcriptStatus"),
        TranscriptLanguage = row.Text("transcriptLanguage"),
        TranscriptModel = row.Text("transcriptModel"),
        FileMissing = row.Flag("fileMissing"),
        SummaryShort = row.Text("summaryShort"),
        SummaryLong = row.Text("summaryLong"),
        SummaryModel = row.Text("summaryModel"),
        SummaryTopic = row.Text("summaryTopic"),
        SummaryPoints = row.Text("summaryPoints") is { } points ? DatabaseJson.ReadStrings(points) : null,
        SummaryDecisions = row.Text("summaryDecisions") is { } decisions ? DatabaseJson.ReadDecisions(decisions) : null,
        SummaryActions = row.Text("summaryActions") is { } actions ? DatabaseJson.ReadActions(actions) : null,
        Speakers = row.Text("speakers") is { } stored ? DatabaseJson.ReadSpeakers(stored) : null,
        Tags = DatabaseJson.ReadStrings(row.Required(row.Text("tags"), "tags")),
        TranscriptJobID = row.Text("transcriptJobID"),
        TranscriptJobStartedAt = row.Date("transcriptJobStartedAt"),
        TranscriptJobPolls = (int)row.Required(row.Integer("transcriptJobPolls"), "transcriptJobPolls"),
    };

    /// <summary>
    /// Only 0 and 1 are accepted as channels, and any other number throws, so the
    /// (long)segment.Channel written by SaveTranscript must be one of them. Speaker stays null
    /// where its column is NULL.
    /// </summary>
    private static TranscriptSegment ReadSegment(Row row) => new()
    {
        Id = row.Integer("id"),
        RecordingId = row.Required(row.Integer("recordingId"), "recordingId"),
        Channel = row.Integer("channel") switch
        {
            0 => TranscriptChannel.Them,
            1 => TranscriptChannel.Me,
            _ => throw new InvalidDataException("The stored channel cannot be read."),
        },
        Speaker = row.Integer("speaker") is { } speaker ? (int)speaker : null,
        StartTime = row.Required(row.Number("startTime"), "startTime"),
        EndTime = row.Required(row.Number("endTime"), "endTime"),
        Text = row.Required(row.Text("text"), "text"),
    };

    /// <summary>
    /// Kind and status must be recognised values or the read throws. Owner may be NULL, but
    /// non-null owner text that FromRawValue cannot read also throws, so one bad row fails the
    /// whole fetch.
    /// </summary>
    private static Agreement ReadAgreement(Row row) => new()
    {
        Id = row.Integer("id"),
        RecordingId = row.Required(row.Integer("recordingId"), "recordingId"),
        Title = row.Required(row.Text("title"), "title"),
        Kind = AgreementRawValues.KindFromRawValue(row.Text("kind")) is { } kind
            ? kind
            : throw new InvalidDataException("The stored kind cannot be read."),
        Owner = row.Text("owner") is { } owner
            ? OwnerExtensions.FromRawValue(owner) ?? throw new InvalidDataException("The stored owner cannot be read.")
            : null,
        Day = row.Required(row.Text("day"), "day"),
        Time = row.Text("time"),
        DurationMinutes = row.Integer("durationMinutes") is { } duration ? (int)duration : null,
        Quote = row.Text("quote"),
        AtSeconds = row.Number("atSeconds"),
        Status = AgreementRawValues.StatusFromRawValue(row.Text("status")) is { } status
            ? status
            : throw new InvalidDataException("The stored status cannot be read."),
    };

    /// <summary>
    /// Enums go out as their raw text, and a null Owner or optional field binds SQL NULL. $id is
    /// included so SaveAgreement can target the row, while an insert with a null Id gets a fresh
    /// one.
    /// </summary>
    private static (string parameter, object? value)[] Arguments(Agreement agreement) =>
    [
        ("$id", agreement.Id),
        ("$recordingId", agreement.RecordingId),
        ("$title", agreement.Title),
        ("$kind", AgreementRawValues.RawValue(agreement.Kind)),
        ("$owner", agreement.Owner?.RawValue()),
        ("$day", agreement.Day),
        ("$time", agreement.Time),
        ("$durationMinutes", agreement.DurationMinutes),
        ("$quote", agreement.Quote),
        ("$atSeconds", agreement.AtSeconds),
        ("$status", AgreementRawValues.RawValue(agreement.Status)),
    ];

    private static Recording? FetchRecording(Access access, long id) =>
        access.Fetch("SELECT * FROM recording WHERE id = $id", ReadRecording, ("$id", id)).FirstOrDefault();

    /// <summary>
    /// LIMIT 1 stops at the single row UNIQUE allows. The = comparison is exact, so names differing
    /// only in case are different recordings.
    /// </summary>
    private static Recording? FetchRecording(Access access, string fileName) =>
        access.Fetch("SELECT * FROM recording WHERE fileName = $fileName LIMIT 1", ReadRecording, ("$fileName", fileName)).FirstOrDefault();

    private static Recording Insert(Access access, Recording recording)
    {
        // last_insert_rowid is per connection, and the gate keeps other writers out, so the value
        // read next is this insert's id, or the caller's own Id when one was given.
        access.Execute(RecordingInsert, Arguments(recording));
        access.RecordingsChanged = true;
        return recording with { Id = access.InsertedRowID() };
    }

    private static void Update(Access access, Recording recording)
    {
        // A record without an Id, or one whose id matches no row, throws. That aborts the
        // enclosing Write and rolls back everything the body did before it.
        if (recording.Id is null || access.Execute(RecordingUpdate, Arguments(recording)) == 0)
        {
            throw new RecordNotFoundException("recording", recording.Id);
        }
        access.RecordingsChanged = true;
    }

    /// <summary>
    /// Fetch, change and write run in one transaction under the gate, so the read-modify-write
    /// cannot interleave with another writer. A missing recording, or a change returning null,
    /// writes nothing and raises no event, since only Update sets the flag.
    /// </summary>
    private void Modify(long recordingID, Func<Recording, Recording?> change) => Write(access =>
    {
        if (FetchRecording(access, recordingID) is not { } recording)
        {
            return;
        }
        if (change(recording) is { } updated)
        {
            Update(access, updated);
        }
    });

    /// <summary>Records a transcript's segments and marks its recording transcribed, in one transaction.</summary>
    public void SaveTranscript(long recordingID, IReadOnlyList<TranscriptSegment> segments, string? language, string? model) => Write(access =>
    {
        // Replaces rather than appends. The old segments go first, and the delete trigger drops
        // their index entries, so a re-transcription leaves no stale search hits.
        access.Execute("DELETE FROM transcriptSegment WHERE recordingId = $recordingId", ("$recordingId", recordingID));
        foreach (var segment in segments)
        {
            // Each segment is bound to recordingID whatever its own RecordingId says, and a null
            // segment Id lets SQLite assign one. With foreign keys on, an unknown recordingID
            // fails the first insert and rolls the whole transaction back.
            access.Execute(
                $"INSERT INTO transcriptSegment (id, {SegmentColumns}) VALUES ($id, {Placeholders(SegmentColumns)})",
                ("$id", segment.Id),
                ("$recordingId", recordingID),
                ("$channel", (long)segment.Channel),
                ("$speaker", segment.Speaker),
                ("$startTime", segment.StartTime),
                ("$endTime", segment.EndTime),
                ("$text", segment.Text));
        }

        // A new transcript invalidates what was derived from the old one. Job bookkeeping and
        // every summary field are cleared, and the speaker list is rebuilt from the new segments
        // by Speaker.Found. Tags and notes are kept.
        if (FetchRecording(access, recordingID) is { } recording)
        {
            Update(access, recording with
            {
                TranscriptStatus = TranscriptStatus.Done,
                TranscriptLanguage = language,
                TranscriptModel = model,
                TranscriptJobID = null,
                TranscriptJobStartedAt = null,
                TranscriptJobPolls = 0,
                SummaryShort = null,
                SummaryLong = null,
                SummaryModel = null,
                SummaryTopic = null,
                SummaryPoints = null,
                SummaryDecisions = null,
                SummaryActions = null,
                Speakers = Speaker.Found(segments),
            });
        }
        // Suggested agreements from the previous summary go too, while added ones stay.
        DeleteUnaddedAgreements(access, recordingID);
    });

    /// <summary>Attaches a generated summary to a recording; a regeneration supersedes the old one.</summary>
    public void SaveSummary(CallSummary summary, string model, long recordingID) => Write(access =>
    {
        // An unknown id is a silent no-op, as with the Set methods.
        if (FetchRecording(access, recordingID) is not { } recording)
        {
            return;
        }
        var actionsBefore = recording.SummaryActions ?? [];
        // Texts are compared after Lowercased. For example, old actions [A done, B open] and new
        // actions [A, C] give [A done, C open]; B and its state are gone.
        var doneBefore = actionsBefore.Where(action => action.Done).Select(action => action.Text.Lowercased()).ToHashSet();
        // A regenerated summary replaces the old action list; the actions the user has
        // already ticked off stay done when the same one comes back.
        var actions = summary.Actions.Select(action => action with { Done = doneBefore.Contains(action.Text.Lowercased()) }).ToValueList();
        // The names the call gives land on the speakers not named by hand; a name typed in the
        // UI stays.
        var speakers = recording.Speakers;
        // A recording with no stored speaker list keeps none. Names are applied only to listed
        // speakers, found from the summary's label through SpeakerNumber; a label that maps to no
        // number, or to no listed speaker, is skipped.
        if (speakers is not null)
        {
            var filtered = speakers.ToList();
            foreach (var (label, name) in summary.SpeakerNames)
            {
                if (recording.SpeakerNumber(label) is { } number)
                {
                    var index = filtered.FindIndex(speaker => speaker.Number == number);
                    if (index >= 0 && !filtered[index].NamedByYou)
                    {
                        filtered[index] = filtered[index] with { Name = name };
                    }
                }
            }
            speakers = filtered.ToValueList();
        }
        // SummaryPoints is cleared because this summary carries none. Empty decisions or actions
        // are stored as NULL. Tags come from the summary only when the recording has none, capped
        // at the first three, so tags set with SetTags are never replaced.
        Update(access, recording with
        {
            SummaryShort = summary.Headline,
            SummaryLong = summary.Summary,
            SummaryModel = model,
            SummaryTopic = summary.Topic,
            SummaryPoints = null,
            SummaryDecisions = summary.Decisions.Count == 0 ? null : summary.Decisions,
            SummaryActions = actions.Count == 0 ? null : actions,
            Speakers = speakers,
            Tags = recording.Tags.Count == 0 ? summary.Tags.Take(3).ToValueList() : recording.Tags,
        });
        // Suggested agreements are dropped first, and the added ones left give the keys that block
        // re-insertion. An added agreement therefore stays once, and the summary's copy of it is
        // skipped.
        DeleteUnaddedAgreements(access, recordingID);
        var added = FetchAgreements(access, recordingID).Select(agreement => agreement.DuplicateKey).ToHashSet();
        foreach (var agreement in summary.Agreements.Where(agreement => !added.Contains(agreement.DuplicateKey)))
        {
            // Each new row is tied to this recording whatever RecordingId it carried, and takes
            // the summary agreement's own Id and status. The Update above has already set the
            // change flag, so the event fires.
            access.Execute(
                $"INSERT INTO agreement (id, {AgreementColumns}) VALUES ($id, {Placeholders(AgreementColumns)})",
                Arguments(agreement with { RecordingId = recordingID }));
        }
    });

    /// <summary>A regenerated summary brings a fresh set of <i>suggested</i> agreements; the ones already added are theirs now, so regenerating never touches them.</summary>
    private static void DeleteUnaddedAgreements(Access access, long recordingID) =>
        access.Execute(
            "DELETE FROM agreement WHERE recordingId = $recordingId AND status <> $added",
            ("$recordingId", recordingID),
            ("$added", AgreementRawValues.RawValue(AgreementStatus.Added)));

    /// <summary>
    /// Sorted by day, then time, as stored text, so the order is chronological only as far as those
    /// strings sort that way. NULL times come first within a day, and id breaks ties.
    /// </summary>
    private static List<Agreement> FetchAgreements(Access access, long recordingID) => access.Fetch(
        "SELECT * FROM agreement WHERE recordingId = $recordingId ORDER BY day, time, id",
        ReadAgreement,
        ("$recordingId", recordingID));

    public IReadOnlyList<Agreement> Agreements(long recordingID) => Read(access => FetchAgreements(access, recordingID));

    /// <summary>Saves an agreement under the id it already has.</summary>
    public void SaveAgreement(Agreement agreement) => Write(access =>
    {
        // Update only: an agreement with no Id, or whose row is gone, throws
        // RecordNotFoundException. No recording flag is set, so saving an agreement raises no
        // RecordingsChanged.
        if (agreement.Id is null || access.Execute($"UPDATE agreement SET {Assignments(AgreementColumns)} WHERE id = $id", Arguments(agreement)) == 0)
        {
            throw new RecordNotFoundException("agreement", agreement.Id);
        }
    });

    /// <summary>Ticks a summary action off, or back, by its place in the list.</summary>
    public void SetAction(int index, bool done, long recordingID) => Modify(recordingID, recording =>
        recording.SummaryActions is not { } actions || index < 0 || index >= actions.Count
            ? null
            : recording with { SummaryActions = actions.Select((action, position) => position == index ? action with { Done = done } : action).ToValueList() });

    /// <summary>Names a speaker by hand; a regenerated summary leaves that name alone.</summary>
    public void SetSpeakerName(string name, int number, long recordingID) => Modify(recordingID, recording =>
    {
        // With no list, or no speaker of that number, this returns null, which Modify treats as
        // nothing to write.
        if (recording.Speakers is not { } speakers)
        {
            return null;
        }
        var list = speakers.ToList();
        var position = list.FindIndex(speaker => speaker.Number == number);
        if (position < 0)
        {
            return null;
        }
        // NamedByYou is the mark SaveSummary checks before applying a name from the call.
        list[position] = list[position] with { Name = name, NamedByYou = true };
        return recording with { Speakers = list.ToValueList() };
    });

    /// <summary>Saves the recording's topics, preserving their order.</summary>
    public void SetTags(IEnumerable<string> tags, long recordingID)
    {
        // Materialised before Modify takes the lock, so the caller's sequence is enumerated once,
        // outside the transaction.
        var saved = tags.ToValueList();
        Modify(recordingID, recording => recording with { Tags = saved });
    }

    /// <summary>Records a recording's transcription state; anything but Pending is the end of a job, so the job's bookkeeping goes with it.</summary>
    public void SetTranscriptStatus(TranscriptStatus status, long recordingID) =>
        Modify(
            recordingID,
            recording => status == TranscriptStatus.Pending
                ? recording with { TranscriptStatus = status }
                : recording with { TranscriptStatus = status, TranscriptJobID = null, TranscriptJobStartedAt = null, TranscriptJobPolls = 0 });

    /// <summary>Records that a recording's upload has been accepted as a job, so a restart can resume picking it up.</summary>
    public void SetTranscriptJob(string id, DateTimeOffset startedAt, long recordingID) =>
        Modify(recordingID, recording => recording with { TranscriptStatus = TranscriptStatus.Pending, TranscriptJobID = id, TranscriptJobStartedAt = startedAt, TranscriptJobPolls = 0 });

    /// <summary>
    /// Overwrites the count as given. SetTranscriptJob resets it to 0, and any status other than
    /// Pending clears it.
    /// </summary>
    public void SetTranscriptJobPolls(int polls, long recordingID) =>
        Modify(recordingID, recording => recording with { TranscriptJobPolls = polls });

    /// <summary>Recordings that were queued when the previous process stopped, oldest first - the startup sweep's catch-up list.</summary>
    public IReadOnlyList<Recording> PendingTranscriptions() => Read(access => access.Fetch(
        "SELECT * FROM recording WHERE transcriptStatus = $status ORDER BY startedAt",
        ReadRecording,
        ("$status", TranscriptStatus.Pending.RawValue())));

    /// <summary>
    /// Ordered by start time within one recording, the order the recordingId/startTime index
    /// covers, so the two channels come interleaved rather than grouped.
    /// </summary>
    public IReadOnlyList<TranscriptSegment> Segments(long recordingID) => Read(access => access.Fetch(
        "SELECT * FROM transcriptSegment WHERE recordingId = $recordingId ORDER BY startTime",
        ReadSegment,
        ("$recordingId", recordingID)));

    /// <summary>The transcript segments matching a search, each with its recording and a snippet, best matches first.</summary>
    public IReadOnlyList<TranscriptSearchHit> SearchTranscripts(string query, int limit = 50)
    {
        // A query that yields no pattern returns an empty list without touching the database or
        // the lock.
        var pattern = FTS5Pattern.MatchingAllPrefixesIn(query);
        if (pattern is null)
        {
            return [];
        }
        // rank is FTS5's relevance score, lower for better matches, so ascending order puts the
        // best first. snippet marks matched terms of column 0 with « and », marks cut text with …,
        // and keeps up to 12 tokens.
        return Read(access =>
        {
            // Counted from the live schema on every search, so the split of the joined row follows
            // columns added by migrations.
            var segmentColumns = access.ColumnCount("transcriptSegment");
            var recordingColumns = access.ColumnCount("recording");
            // The row holds segment columns, then recording columns, then the snippet. Both tables
            // have an id, and Row keeps only the first of a repeated name, so each part is read
            // through its own Scope. With the current schema of 8 segment and 27 recording
            // columns, the recording spans ordinals 8 to 34 and the snippet is 35.
            return access.Fetch(
                $"""
                SELECT transcriptSegment.*, recording.*,
                       snippet(transcriptSegment_ft, 0, '«', '»', '…', 12) AS snippet
                FROM transcriptSegment_ft
                JOIN transcriptSegment ON transcriptSegment.id = transcriptSegment_ft.rowid
                JOIN recording ON recording.id = transcriptSegment.recordingId
                WHERE transcriptSegment_ft MATCH $pattern
                ORDER BY rank
                LIMIT $limit
                """,
                row => new TranscriptSearchHit(
                    ReadSegment(row.Scope(0, segmentColumns)),
                    ReadRecording(row.Scope(segmentColumns, recordingColumns)),
                    row.Scope(segmentColumns + recordingColumns, 1).Text("snippet") ?? ""),
                ("$pattern", pattern),
                ("$limit", limit));
        });
    }

    /// <summary>
    /// The handle a body works through. Every command it makes joins the Write's transaction, or
    /// none for Read, and RecordingsChanged carries the body's change flag back to Write.
    /// </summary>
    internal sealed class Access(SqliteConnection connection, SqliteTransaction? transaction)
    {
        /// <summary>Whether the body changed a recording, read under the lock by <see cref="Write{T}(Func{Access,T})"/> after the commit.</summary>
        public bool RecordingsChanged { get; set; }

        /// <summary>
        /// Nulls are bound as DBNull.Value so a null field becomes SQL NULL. The command is
        /// returned undisposed, so the caller owns it.
        /// </summary>
        public SqliteCommand Command(string sql, params (string parameter, object? value)[] arguments)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            foreach (var (parameter, value) in arguments)
            {
                command.Parameters.AddWithValue(parameter, value ?? (object)DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// Returns the affected-row count, which DeleteRecording, Update and SaveAgreement use to
        /// tell a missing row from a changed one.
        /// </summary>
        public int Execute(string sql, params (string parameter, object? value)[] arguments)
        {
            using var command = Command(sql, arguments);
            return command.ExecuteNonQuery();
        }

        public long InsertedRowID()
        {
            using var command = Command("SELECT last_insert_rowid()");
            // SQLite returns the row id as a boxed 64-bit integer, unboxed here. It is meaningful
            // only right after an insert on this connection, under the gate.
            return (long)command.ExecuteScalar()!;
        }

        /// <summary>
        /// Every row is mapped before the reader is disposed, so a Row is valid only inside map and
        /// must not be kept. Each row rebuilds its name lookup over all columns.
        /// </summary>
        public List<T> Fetch<T>(string sql, Func<Row, T> map, params (string parameter, object? value)[] arguments)
        {
            using var command = Command(sql, arguments);
            using var reader = command.ExecuteReader();
            List<T> rows = [];
            while (reader.Read())
            {
                rows.Add(map(new Row(reader, 0, reader.FieldCount)));
            }
            return rows;
        }

        public int ColumnCount(string table)
        {
            using var command = Command("SELECT count(*) FROM pragma_table_info($table)", ("$table", table));
            return (int)(long)command.ExecuteScalar()!;
        }
    }

    /// <summary>
    /// A view of one result row, or a column range of it, looked up by name. An absent column reads
    /// as null, the same as SQL NULL.
    /// </summary>
    internal sealed class Row
    {
        private readonly SqliteDataReader reader;

        /// <summary>
        /// Lookups ignore case, and TryAdd keeps the first ordinal when a name repeats in the
        /// range; that is why SearchTranscripts scopes each table separately.
        /// </summary>
        private readonly Dictionary<string, int> ordinals = new(StringComparer.OrdinalIgnoreCase);

        public Row(SqliteDataReader reader, int start, int count)
        {
            this.reader = reader;
            for (var index = start; index < start + count; index++)
            {
                ordinals.TryAdd(reader.GetName(index), index);
            }
        }

        /// <summary>
        /// Shares the reader, so a scoped Row reads the same current row; only the name lookup is
        /// narrowed.
        /// </summary>
        public Row Scope(int start, int count) => new(reader, start, count);

        public object? Value(string column) => ordinals.TryGetValue(column, out var index) && !reader.IsDBNull(index)
            ? reader.GetValue(index)
            : null;

        /// <summary>
        /// A non-text value, such as a number in that column, also gives null, which Required then
        /// reports as unreadable.
        /// </summary>
        public string? Text(string column) => Value(column) as string;

        /// <summary>
        /// Accepts a REAL by truncating toward zero, so 2.9 becomes 2. Any other type, text
        /// included, gives null.
        /// </summary>
        public long? Integer(string column) => Value(column) switch
        {
            long integer => integer,
            double real => (long)real,
            _ => null,
        };

        /// <summary>
        /// Widens an INTEGER, so a duration stored as 60 reads as 60.0.
        /// </summary>
        public double? Number(string column) => Value(column) switch
        {
            double real => real,
            long integer => integer,
            _ => null,
        };

        /// <summary>
        /// NULL, a missing column or 0 reads false; any other integer, such as 1 or -1, reads true.
        /// </summary>
        public bool Flag(string column) => Integer(column) is { } integer && integer != 0;

        /// <summary>
        /// DatabaseDate.Parse receives the raw value, null included, and decides how a stored date
        /// is read.
        /// </summary>
        public DateTimeOffset? Date(string column) => DatabaseDate.Parse(Value(column));

        /// <summary>
        /// Two overloads because a nullable struct and a nullable string unwrap differently. Both
        /// throw InvalidDataException naming the column, for example "The stored fileName cannot be
        /// read."
        /// </summary>
        public T Required<T>(T? value, string column) where T : struct =>
            value ?? throw new InvalidDataException($"The stored {column} cannot be read.");

        public string Required(string? value, string column) =>
            value ?? throw new InvalidDataException($"The stored {column} cannot be read.");
    }
}
