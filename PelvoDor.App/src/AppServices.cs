namespace PelvoDor.App;

using PelvoDor.Core;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;

/// <summary>
/// Everything the window and the tray icon share. Created before either exists, so a
/// recording in progress survives closing the window.
/// </summary>
public sealed class AppServices : IDisposable
{
    /// <summary>The error log.</summary>
    public FileLog Log { get; }

    /// <summary>Preferences kept in the application data folder.</summary>
    public JsonFileSettingsStore Settings { get; }

    /// <summary>Secrets kept encrypted under this user.</summary>
    public ProtectedSecretStore Secrets { get; }

    /// <summary>The computer this runs on.</summary>
    public WindowsMachine Machine { get; }

    /// <summary>The one HTTP client the app uses.</summary>
    public AppHttp Http { get; }

    /// <summary>This build's own information.</summary>
    public WindowsAppInfo App { get; }

    /// <summary>This build's version.</summary>
    public AppVersion Version { get; }

    /// <summary>The app language.</summary>
    public AppLanguageSettings Language { get; }

    /// <summary>Announcements from Lanvovex.</summary>
    public MessageCenter Messages { get; }

    /// <summary>The signed-in account and the invitations it holds.</summary>
    public LanvovexAccount Account { get; }

    /// <summary>The database the user keeps.</summary>
    public AppDatabase Database { get; }

    /// <summary>The recordings list.</summary>
    public LibraryStore Library { get; }

    /// <summary>The current recording.</summary>
    public RecorderModel Recorder { get; }

    /// <summary>
    /// Built on first use rather than in the constructor, from the Shell instance.
    /// </summary>
    Permissions? permissions;

    /// <summary>Microphone and other consents.</summary>
    public Permissions Permissions => permissions ??= new Permissions(Shell);

    /// <summary>File operations and shell opening.</summary>
    public WindowsShell Shell { get; } = new();

    IUpdateController? updates;

    /// <summary>The update channel.</summary>
    public IUpdateController Updates
    {
        // Falls back to a NoUpdateController if nothing has been assigned, so readers never get
        // null.
        get => updates ??= new NoUpdateController();
        set => updates = value;
    }

    /// <summary>Agent reachability over the Model Context Protocol.</summary>
    public AgentAccess Agents { get; }

    /// <summary>Opens stores where the application data folder allows and composes everything.</summary>
    public AppServices(
        Dispatcher dispatcher, JsonFileSettingsStore settings, WindowsMachine machine,
        AppLanguageSettings language)
    {
        // The data folder must exist before the log, secrets and database are opened inside it.
        Directory.CreateDirectory(AppPaths.Data);
        Log = new FileLog(AppPaths.Log);
        Settings = settings;
        Machine = machine;
        Secrets = new ProtectedSecretStore(AppPaths.Secrets);

        var app = new WindowsAppInfo();
        // This one client is shared by messages, account, library and updates, and is disposed
        // last.
        Http = new AppHttp(null, $"PelvoDor/{app.Version} ({WindowsAppInfo.OperatingSystem})");
        var version = new AppVersion(app, machine);
        var ai = new AISettings(settings, Secrets);
        App = app;
        Version = version;
        Language = language;
        Messages = new MessageCenter(Http, new UsageStatistics(settings, version, machine, language), settings, log: Log);
        Account = new LanvovexAccount(Http, version, Secrets, settings, machine, log: Log);
        Database = AppDatabase.OpenShared(AppPaths.Data, Log);
        Library = new LibraryStore(AppPaths.Recordings, Database, ai, Account, language, settings, Http, version,
            new OpusRecordingAudio(), Shell, Shell, Log);
        // The recorder is told when the database is only temporary.
        Recorder = new RecorderModel(Library, Database.IsTemporary, settings, Log, dispatcher);
        Agents = new AgentAccess(Recorder, settings, Log, dispatcher);
        Updates = new WindowsUpdateController(app, version,
            new AppUpdates(Http, version, app.UpdatePublicKey, null, Log, null, AppUpdates.Windows), Recorder, Library,
            settings, Log, Shell, dispatcher);

        // Uses app.Version, the same version string the User-Agent header carries.
        Log.Write($"started {app.Version} ({app.Build}) on Windows {System.Environment.OSVersion.Version}");
    }

    /// <summary>Loads what was saved before, and connects to Lanvovex if this computer has an account.</summary>
    public async Task StartAsync()
    {
        // Only I/O, access, HTTP and cancellation failures are logged and swallowed; any other
        // exception propagates to the caller.
        try
        {
            Directory.CreateDirectory(AppPaths.Recordings);
            // Checked in parallel with the library: the prompt waits for the window, so the
            // answer need not gate the start of it.
            var trial = Account.IsSignedIn ? Task.CompletedTask : Account.CheckTrialAsync();
            // The library loads first; the account refresh only runs for a signed-in account, and
            // the trial check is awaited last.
            await Library.StartAsync();
            if (Account.IsSignedIn) await Account.RefreshAsync();
            await trial;
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException
            or HttpRequestException or OperationCanceledException)
        {
            Log.Write("startup: " + Core.Log.Describe(ex));
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Torn down in dependency order: agents and recorder first, then the library, then the
        // database it uses, with HTTP last.
        Agents.ShutDown();
        Recorder.Dispose();
        Library.Dispose();
        Database.Dispose();
        Http.Dispose();
    }
}
