using PelvoDor.Audio;
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Library;

// The library as the app joins it, over a temporary folder holding the settings file, the database and the recordings.
public abstract class LibraryFixture : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("pelvodor-library-").FullName;
    protected readonly TestShell Shell = new();
    protected AppDatabase Database = null!;
    readonly AppHttp http = new();
    readonly List<IDisposable> opened = [];

    protected string Recordings => Path.Combine(Root, "Recordings");
    protected string Data => Path.Combine(Root, "Data");

    public void Dispose()
    {
        foreach (var item in Enumerable.Reverse(opened)) item.Dispose();
        http.Dispose();
        Directory.Delete(Root, true);
    }

    protected LibraryStore Open()
    {
        Directory.CreateDirectory(Recordings);
        var settings = new JsonFileSettingsStore(Path.Combine(Root, "settings.json"));
        var secrets = new InMemorySecretStore();
        var version = new AppVersion(Shell, Shell);
        Database = AppDatabase.OpenShared(Data);
        var library = new LibraryStore(Recordings, Database, new AISettings(settings, secrets),
            new LanvovexAccount(http, version, secrets, settings, Shell, new Uri("http://127.0.0.1:9/")),
            new AppLanguageSettings(settings, Shell), settings, http, version, new OpusAudio(), Shell, Shell);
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
        Directory.CreateDirectory(Recordings);
        var path = Path.Combine(Recordings, name);
        var random = new Random(1);
        var samples = new float[(int)(seconds * 48_000) * 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = 0.1f * (random.NextSingle() * 2 - 1);
        using (var encoder = new OggOpusEncoder(path, 2, RecordingFile.OpusBitrate))
        {
            encoder.Append(samples);
            encoder.Finish();
        }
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

// The app's OpusRecordingAudio: the audio module's decoder and channel extractor.
public sealed class OpusAudio : IRecordingAudio
{
    public double? Duration(string file) => OggOpusDecoder.Duration(file);

    public string ExtractChannel(int index, string file)
    {
        var destination = Path.Combine(Path.GetTempPath(), $"pelvodor-{Guid.NewGuid():N}-{index}.opus");
        OggOpusChannels.Extract(file, index, destination);
        return destination;
    }
}

// The computer and its shell: the trash and the opened links and files are recorded.
public sealed class TestShell : IAppInfo, IHardwareIdentity, IMachineDescription, ISystemLanguages, IFileTrash, ILinkOpener
{
    public readonly List<string> Trashed = [], Links = [], Files = [];
    public string Version => "2.0.8";
    public string Build => "412";
    public string Distribution => "direct";
    public string? HardwareId => "machine-1";
    public string DeviceName => "Test PC";
    public string? MachineModel => null;
    public string? ProcessorName => null;
    public string? OperatingSystem => "Windows 11";
    public IReadOnlyList<string> PreferredLanguages => ["en-US"];

    public void Trash(string path)
    {
        Trashed.Add(path);
        File.Delete(path);
    }

    public void Open(string link) => Links.Add(link);
    public void OpenFile(string path) => Files.Add(path);
}
