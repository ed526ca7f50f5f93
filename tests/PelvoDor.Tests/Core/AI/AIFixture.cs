using PelvoDor.Core;
using PelvoDor.Tests.Audio;

namespace PelvoDor.Tests.Core.AI;

// A library on this machine whose servers are the fake AIServer, with real Ogg Opus calls in its folder.
public abstract class AIFixture : AudioFixture, IAsyncLifetime
{
    protected readonly InMemorySettingsStore Settings = new();
    protected readonly InMemorySecretStore Secrets = new();
    protected readonly TestMachine Device = new();
    protected readonly AppDatabase Database = AppDatabase.InMemory();
    protected readonly AIServer Server;
    protected readonly AppHttp Http;
    protected readonly AppVersion Version;
    readonly List<IDisposable> opened = [];

    protected AIFixture()
    {
        Server = new AIServer(Directory.CreateDirectory(PathOf("server")).FullName);
        Http = new AppHttp(Server);
        Version = new AppVersion(Device, Device);
    }

    // The library as the app builds it, with the AI service chosen and both servers on this machine.
    // Signed in to the hosted service (Lanvovex) only when that is the service.
    protected LibraryStore Open(AIService service = AIService.Own, AppHttp? http = null)
    {
        http ??= Http;
        if (service == AIService.Lanvovex)
        {
            Secrets.Set(LanvovexAccount.TokenAccountFor(AIServer.Hosted), "device-token");
            Settings.Set(LanvovexAccount.EmailKey, "me@example.com");
        }
        var ai = new AISettings(Settings, Secrets) { Service = service, AutoSummarize = false };
        ai.Transcription = ai.Transcription with { Server = AIServer.Speech };
        ai.Summary = ai.Summary with { Server = AIServer.Chat };
        var account = new LanvovexAccount(http, Version, Secrets, Settings, Device, AIServer.Hosted);
        var library = new LibraryStore(Folder, Database, ai, account, new AppLanguageSettings(Settings, Device),
            Settings, http, Version, new OpusAudio(), Device, Device, time: new FastTime());
        opened.Add(library);
        return library;
    }

    // A five-second call: the other side speaks at 0-1 s and 4-5 s, I speak at 2-3 s.
    protected async Task<Recording> CallAsync(LibraryStore library, string name = "call.ogg")
    {
        var them = Noise(5, 0.3f, 0, 1).Zip(Noise(5, 0.3f, 4, 5, seed: 2), (a, b) => a + b).ToArray();
        EncodeStereo(PathOf(name), them, Noise(5, 0.3f, 2, 3, seed: 3));
        await library.SyncFolderAsync();
        return library.Recording(name)!;
    }

    // A transcript already saved: Speaker 1 and Speaker 2 on the other side, and me.
    protected Recording Transcribed(LibraryStore library, Recording call)
    {
        TranscriptSegment Turn(TranscriptChannel channel, int? speaker, double at, string text) =>
            new() { RecordingId = call.RowID, Channel = channel, Speaker = speaker, StartTime = at, EndTime = at + 1, Text = text };
        Database.SaveTranscript(call.RowID, [Turn(TranscriptChannel.Them, 0, 0, "Hi, Anna here."),
            Turn(TranscriptChannel.Me, null, 2, "Hello."), Turn(TranscriptChannel.Them, 1, 4, "Boris speaking.")], "en", "whisper-1");
        return library.Recording(call.RowID)!;
    }

    protected AppHttp Disposed(AppHttp http)
    {
        opened.Add(http);
        return http;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync()
    {
        foreach (var item in opened) item.Dispose();
        Http.Dispose();
        Database.Dispose();
        return Task.CompletedTask;
    }
}

// Waits a thousandth of what is asked, so a job polled every 10 s is polled every 10 ms.
public sealed class FastTime : TimeProvider
{
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        System.CreateTimer(callback, state, dueTime == Timeout.InfiniteTimeSpan ? dueTime : dueTime / 1000, period);
}
