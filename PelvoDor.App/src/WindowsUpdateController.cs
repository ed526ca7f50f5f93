using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// Updates for the directly installed build: looks for a newer release now and then, downloads and
/// verifies it, and installs it by quitting, running the installer and starting again.
/// </summary>
public sealed class WindowsUpdateController : Observable, IUpdateController
{
    private const string AutomaticKey = "installUpdatesAutomatically";
    private const string BetasKey = "includeBetaUpdates";
    private const string LastCheckKey = "lastUpdateCheck";

    private static readonly TimeSpan FirstLook = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LookEvery = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private readonly WindowsAppInfo app;
    private readonly AppUpdates updates;
    private readonly RecorderModel recorder;
    private readonly LibraryStore library;
    private readonly ISettingsStore settings;
    private readonly IAppLog log;
    private readonly ILinkOpener links;
    private readonly DispatcherTimer? timer;
    private readonly string folder = Path.Combine(AppPaths.Data, "Updates");
    private PendingUpdate? pending;
    private bool isOutdated;
    private bool checking;

    public WindowsUpdateController(WindowsAppInfo app, AppVersion version, AppUpdates updates, RecorderModel recorder,
        LibraryStore library, ISettingsStore settings, IAppLog log, ILinkOpener links, Dispatcher dispatcher)
    {
        this.app = app;
        this.updates = updates;
        this.recorder = recorder;
        this.library = library;
        this.settings = settings;
        this.log = log;
        this.links = links;
        // The server refusing this build (426) may come from any thread.
        version.UpdateRequired += () => dispatcher.BeginInvoke(RequiredByServer);
        recorder.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName != nameof(RecorderModel.IsRecording)) return;
            Changed(nameof(RestartWaitsForRecording));
            // An update found during a recording waits for its end.
            if (!recorder.IsRecording) InstallWhenIdle();
        };
        if (IsEnabled)
        {
            timer = new DispatcherTimer(FirstLook, DispatcherPriority.Background, (_, _) => Look(), dispatcher);
            timer.Start();
        }
    }

    /// <summary>Whether someone is using the app now; an automatic install waits until nobody is.</summary>
    public Func<bool> AppInUse { get; set; } = () => false;

    /// <summary>Only an installed direct build carrying the update key updates itself.</summary>
    public bool IsEnabled => !app.ComesFromStore && updates.CanVerify && WindowsAppInfo.IsInstalled;
    public bool ComesFromStore => app.ComesFromStore;

    public bool IsOutdated
    {
        get => isOutdated;
        private set => Set(ref isOutdated, value);
    }

    /// <summary>On until the user turns it off.</summary>
    public bool InstallsAutomatically
    {
        get => settings.GetOptionalBool(AutomaticKey) ?? true;
        set { settings.Set(AutomaticKey, value); Changed(nameof(InstallsAutomatically)); }
    }

    public bool IncludesBetas
    {
        get => settings.GetBool(BetasKey);
        set { settings.Set(BetasKey, value); Changed(nameof(IncludesBetas)); }
    }

    public PendingUpdate? Pending
    {
        get => pending;
        private set => Set(ref pending, value);
    }

    public DateTimeOffset? LastCheck => settings.GetInteger(LastCheckKey) is { } seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
    public bool CanCheck => IsEnabled && !checking;
    public bool RestartWaitsForRecording => recorder.IsRecording;

    public void CheckNow() => _ = CheckAsync();

    public void InstallNow() => _ = InstallAsync();

    public void OpenStore() => links.Open("ms-windows-store://downloadsandupdates");

    private void RequiredByServer()
    {
        IsOutdated = true;
        CheckNow();
    }

    private void Look()
    {
        // The first look comes a minute after start; later ones at the slower pace.
        timer!.Interval = LookEvery;
        if (LastCheck is not { } last || DateTimeOffset.UtcNow - last >= CheckEvery) CheckNow();
        // Between checks, a look still installs an update that waited for the app to be idle.
        else InstallWhenIdle();
    }

    /// <summary>Asks for the newest release, and downloads and verifies it when it is newer and runs here.</summary>
    private async Task CheckAsync()
    {
        if (!CanCheck) return;
        checking = true;
        Changed(nameof(CanCheck));
        try
        {
            var release = await updates.LatestAsync(IncludesBetas, WindowsAppInfo.Architecture);
            // Stored even when nothing newer is found, so the next check waits its six hours.
            settings.Set(LastCheckKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Changed(nameof(LastCheck));
            if (release == null || !updates.IsNewer(release) || !updates.Runs(release) || !release.IsBuiltFor(WindowsAppInfo.Architecture)) return;
            // The same release found again keeps its download.
            if (Pending?.Release != release) Pending = new PendingUpdate(release);
            if (!Pending.IsReady) Pending = Pending with { Installer = await updates.DownloadAsync(release, folder) };
            InstallWhenIdle();
        }
        catch (Exception failure) when (failure is UpdateRefused or HttpRequestException or IOException
                                            or UnauthorizedAccessException or OperationCanceledException)
        {
            log.Write("update: " + Log.Describe(failure));
        }
        finally
        {
            checking = false;
            Changed(nameof(CanCheck));
        }
    }

    private async Task InstallAsync()
    {
        if (Pending == null || recorder.IsRecording) return;
        if (!Pending.IsReady) await CheckAsync();
        Install();
    }

    /// <summary>An automatic install waits for the recording, the user and the library's work to end.</summary>
    private void InstallWhenIdle()
    {
        if (InstallsAutomatically && !AppInUse() && library.Transcribing.Count == 0 && library.Summarizing.Count == 0)
            Install();
    }

    /// <summary>Quits and runs the installer once this process has ended, then starts the app again.</summary>
    private void Install()
    {
        if (Pending is not { Installer: { } installer } update || recorder.IsRecording) return;
        // Checked once more: the file has waited in a folder the user can write to.
        if (!File.Exists(installer) || !updates.IsGenuine(update.Release, installer))
        {
            log.Write("update: the downloaded installer no longer passes its checks");
            Pending = new PendingUpdate(update.Release);
            return;
        }
        if (Application.Current is not RecorderApplication application || Environment.ProcessPath is not { } program) return;
        // The installer can't replace the files of a running app, so the script waits for this process
        // to end; -Wait holds the restart until the installer has finished.
        var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
                     + $"Start-Process -Wait -FilePath {Quoted(installer)} -ArgumentList '/S'; "
                     + $"Start-Process -FilePath {Quoted(program)} -ArgumentList '{AppLaunch.AfterUpdate}'";
        try
        {
            Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList = { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command", script },
                UseShellExecute = false,
                CreateNoWindow = true,
            })?.Dispose();
        }
        catch (Exception failure) when (failure is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log.Write("update: the installer could not be started: " + Log.Describe(failure));
            return;
        }
        log.Write($"update: installing {update.Version} ({update.Release.Build})");
        // Handed over, so a second call (InstallAsync's, after CheckAsync installed) starts no second installer.
        Pending = null;
        // Remembered before quitting, while the window is still shown.
        application.RememberWindowForUpdate();
        application.QuitForUpdate();
    }

    private static string Quoted(string path) => "'" + path.Replace("'", "''") + "'";
}
