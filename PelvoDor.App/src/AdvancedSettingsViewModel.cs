/*
 * Turns the update controller's state and two stored flags into bindable labels, toggles and
 * commands for the Advanced settings tab. The constructor wires commands straight to the update
 * controller, the shell and the link opener, then subscribes to the controller and the recorder so
 * that bound values are re-read when either changes. Every label is computed afresh on each read
 * from `Updates.Pending`, `Updates.LastCheck` and the related flags, so nothing is cached here.
 * The two settings properties read and write the settings store directly and raise their own
 * change notification after each write.
 */
using PelvoDor.Core;
using System.Windows.Input;

namespace PelvoDor.App;

/// <summary>
/// What the Advanced settings tab shows: the version label, the update machinery, and the plain bool settings —
/// whether the app sends usage statistics, and whether the next start shows the intro pages.
/// </summary>
public sealed class AdvancedSettingsViewModel : Observable
{
    private readonly ISettingsStore settings;
    private readonly RecorderModel recorder;

    public AdvancedSettingsViewModel(ISettingsStore settings, AppVersion appVersion, IUpdateController updates, RecorderModel recorder, ILinkOpener links)
    {
        this.settings = settings;
        this.recorder = recorder;
        Updates = updates;
        Version = appVersion.Version;
        // Kept with its leading space and parentheses, so build 512 becomes " (512)" and can sit
        // directly after `Version` in the label.
        Build = $" ({appVersion.Build})";
        CheckNow = new Command(updates.CheckNow);
        InstallNow = new Command(updates.InstallNow);
        OpenStore = new Command(updates.OpenStore);
        ShowLog = new Command(() => WindowsShell.Reveal(AppPaths.Log));
        OpenLanvovex = new Command(() => links.Open("https://lanvovex.com"));
        // An empty property name notifies every property, so any change in the controller makes
        // the view re-read all the derived labels and flags at once.
        updates.PropertyChanged += (_, _) => Changed("");
        // Only the `IsRecording` change matters here: `CanInstall` is re-raised when recording
        // starts or stops, so the install button re-reads `RestartWaitsForRecording`.
        recorder.PropertyChanged += (_, change) => { if (change.PropertyName == nameof(RecorderModel.IsRecording)) Changed(nameof(CanInstall)); };
    }

    /// <summary>Who applies a found update, and whether restarting waits for the recording to end.</summary>
    public IUpdateController Updates { get; }

    /// <summary>The app's version and build, for the version label.</summary>
    public string Version { get; }
    public string Build { get; }

    public ICommand CheckNow { get; }
    public ICommand InstallNow { get; }
    public ICommand OpenStore { get; }
    public ICommand ShowLog { get; }
    public ICommand OpenLanvovex { get; }

    /// <summary>The update section branches on who delivers updates.</summary>
    public bool UpdatesItself => Updates.IsEnabled;
    public bool ComesFromStore => Updates.ComesFromStore;
    /// <summary>
    /// The third branch: the app neither updates itself nor comes from the Store.
    /// </summary>
    public bool IsLocalBuild => !Updates.IsEnabled && !Updates.ComesFromStore;

    public string StoreStatus => Updates.IsOutdated
        ? L.T("This version is out of date")
        : L.T("Updates come from the Microsoft Store");

    public string StoreAdvice => Updates.IsOutdated
        ? L.T("Update in the Microsoft Store to keep using Lanvovex transcripts and summaries.")
        : L.T("Turn on app updates in Microsoft Store › Settings to always have the latest version.");

    public bool InstallsAutomatically
    {
        get => Updates.InstallsAutomatically;
        set => Updates.InstallsAutomatically = value;
    }

    public bool IncludesBetas
    {
        get => Updates.IncludesBetas;
        set => Updates.IncludesBetas = value;
    }

    public bool HasPendingUpdate => Updates.Pending is not null;
    public bool CanCheck => Updates.CanCheck;
    /// <summary>
    /// While `RestartWaitsForRecording` is true, `CanInstall` is false and `InstallHint` gives the
    /// reason; otherwise the hint is null.
    /// </summary>
    public bool CanInstall => !Updates.RestartWaitsForRecording;

    /// <summary>
    /// No pending update gives an empty label. A ready update offers a restart. Otherwise the label
    /// names the version, for example "Update to 2.1…".
    /// </summary>
    public string InstallLabel => Updates.Pending is { } pending
        ? pending.IsReady ? L.T("Restart to Update") : L.T("Update to {0}…", pending.Version)
        : "";

    public string? InstallHint => Updates.RestartWaitsForRecording ? L.T("Updates wait until the recording ends") : null;

    public string UpdateStatus => Updates.Pending is { } pending
        ? pending.IsReady ? L.T("Version {0} is ready to install", pending.Version) : L.T("Version {0} is available", pending.Version)
        : L.T("PelvoDor is up to date");

    public string LastChecked => Updates.LastCheck is { } checkedAt
        ? L.T("Last checked {0}", DateText.LongDateShortTime(checkedAt))
        : L.T("Not checked yet");

    /// <summary>On until the user turns it off.</summary>
    public bool SharesUsageStatistics
    {
        // A missing key reads as true, so sharing stays on until an explicit false is stored.
        get => settings.GetOptionalBool(UsageStatistics.SharingKey) ?? true;
        // Raises the change itself after writing, so the bound toggle shows the value just stored.
        set { settings.Set(UsageStatistics.SharingKey, value); Changed(nameof(SharesUsageStatistics)); }
    }

    public bool IntroOnNextStart
    {
        get => settings.GetBool(OnboardingFlow.OnceMoreKey);
        set { settings.Set(OnboardingFlow.OnceMoreKey, value); Changed(nameof(IntroOnNextStart)); }
    }
}
