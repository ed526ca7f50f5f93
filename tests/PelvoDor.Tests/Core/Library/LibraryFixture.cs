using PelvoDor.Core;
using PelvoDor.Tests.Audio;

namespace PelvoDor.Tests.Core.Library;

// The library as the app joins it, over a temporary folder holding the settings file, the database and the recordings.
public abstract class LibraryFixture : AudioFixture
{
    protected readonly TestMachine Shell = new();
    protected AppDatabase Database = null!;
    protected ISettingsStore Settings = null!;
    readonly AppHttp http = new();
    readonly List<IDisposable> opened = [];

    protected string Recordings => PathOf("Recordings");
    protected string Data => PathOf("Data");

    public override void Dispose()
    {
        foreach (var item in Enumerable.Reverse(opened)) item.Dispose();
        http.Dispose();
        base.Dispose();
    }

    protected LibraryStore Open()
    {
        Directory.CreateDirectory(Recordings);
        Settings = new JsonFileSettingsStore(PathOf("settings.json"));
        var secrets = new InMemorySecretStore();
        var version = new AppVersion(Shell, Shell);
        Database = AppDatabase.OpenShared(Data);
        var library = new LibraryStore(Recordings, Database, new AISettings(Settings, secrets),
            new LanvovexAccount(http, version, secrets, Settings, Shell, new Uri("http://127.0.0.1:9/")),
            new AppLanguageSettings(Settings, Shell), Settings, http, version, new OpusAudio(), Shell, Shell);
        opened.AddRange([Database, library]);
        return library;
    }

    // Closes the library and its database, then opens them again from the files.
    protected LibraryStore Reopen(LibraryStore library)
    {
        library.Dispose();
        Database.Dispose();
        return Open();
    }

    // A stereo Ogg Opus file of quiet noise in the recordings folder, with its notes file when given.
    protected string Record(string name, double seconds = 1, string? notes = null)
    {
        var path = EncodeStereo(Path.Combine(Directory.CreateDirectory(Recordings).FullName, name), Noise(seconds, .1f), Noise(seconds, .1f, seed: 2));
        if (notes is not null) File.WriteAllText(Path.ChangeExtension(path, ".notes.txt"), notes);
        return path;
    }

    // A transcript as a transcription saves it: (channel, speaker, start, end, text) per turn.
    protected void Transcribe(Recording recording, params (TranscriptChannel Channel, int? Speaker, double Start, double End, string Text)[] turns) =>
        Database.SaveTranscript(recording.RowID, [.. turns.Select(turn => new TranscriptSegment
        {
            RecordingId = recording.RowID, Channel = turn.Channel, Speaker = turn.Speaker,
            StartTime = turn.Start, EndTime = turn.End, Text = turn.Text,
        })], "en", "test-model");

    protected static DateTimeOffset Local(int year, int month, int day, int hour, int minute) =>
        LocalCalendar.Current.Instant(new DateTime(year, month, day, hour, minute, 0));
}
