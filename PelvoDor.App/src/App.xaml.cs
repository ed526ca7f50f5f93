/*
 * Runs the desktop recorder as a single running copy. On startup it takes the only-copy claim, or
 * else asks the running copy to show itself and quits. Once it holds the claim, it builds the
 * shared services, the main window, the tray panel and the tray icon. It then routes recorder,
 * message and power events to banners and tray notifications, and only after that starts the
 * services and message polling. Most fields stay null until OnStartup gets past the claim, so the
 * handlers return early on null. Before an update the main window's visible state is saved in
 * settings, and after the relaunch it is read back once and removed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelvoDor.Core;
using Microsoft.Win32;

namespace PelvoDor.App;

public partial class RecorderApplication : Application
{
    /// <summary>
    /// An active window counts as in use only while the user has been idle for less than two
    /// minutes.
    /// </summary>
    static readonly System.TimeSpan LongestPauseWhileInUse = System.TimeSpan.FromMinutes(2);
    /// <summary>
    /// Delay after a resume before catching up, so work does not start the instant the machine
    /// wakes.
    /// </summary>
    static readonly System.TimeSpan SettleAfterWake = System.TimeSpan.FromSeconds(10);

    /// <summary>
    /// The last trial prompt LibraryChanged saw. It is compared by reference, so the same prompt
    /// object does not open the main window twice.
    /// </summary>
    private TrialPrompt? promptOpenedFor;
    OnboardingWindow? onboardingWindow;
    OnboardingFlow? onboardingFlow;
    /// <summary>
    /// Set while a relaunch is under way, so a second request does nothing.
    /// </summary>
    bool relaunching;

    readonly BannerPresenter banner = new();
    readonly CancellationTokenSource running = new();
    readonly JsonFileSettingsStore settings = new(AppPaths.Settings);
    readonly WindowsMachine machine = new();
    readonly AppLanguageSettings language;

    public RecorderApplication()
    {
        // Translation, text direction and culture are set in the constructor, ahead of OnStartup,
        // so no text is formatted before the language is known.
        language = new AppLanguageSettings(settings, machine);
        L.Use(language);
        TextDirection.Use(language.InUse);
        // The formatting culture follows the language in use and falls back on the machine's
        // current culture. Setting both the default and the current culture covers threads created
        // later as well as this one.
        var culture = AppLanguage.FormattingCulture(language.InUse, System.Globalization.CultureInfo.CurrentCulture);
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
    }

    /// <summary>
    /// Settings key for how the main window looked before an update: active, or only shown. The key
    /// is absent when the window was hidden.
    /// </summary>
    private const string WindowBeforeUpdateKey = "windowBeforeUpdate";
    private const string WindowWasActive = "active";
    private const string WindowWasShown = "shown";

    public ISettingsStore Settings => settings;

    OnlyCopy? onlyCopy;
    AppServices? services;
    MainWindow? window;
    MessagesWindow? messagesWindow;
    TrayPanel? panel;
    TrayIcon? tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Claim returns null when another copy already holds it. The callback runs when a later
        // launch asks this copy to show, and it is queued onto the UI thread.
        onlyCopy = OnlyCopy.Claim(() => Dispatcher.BeginInvoke(ShowForAnotherLaunch));
        if (onlyCopy == null)
        {
            // A hidden launch (login item, hidden flag or after an update) quits quietly instead
            // of bringing the other copy forward.
            if (!StartsHidden(e.Args)) OnlyCopy.AskTheRunningCopyToShow();
            Shutdown();
            return;
        }
        DispatcherUnhandledException += Report;
        Palette.Follow(this);
        services = new AppServices(Dispatcher, settings, machine, language);
        window = new MainWindow(services);
        panel = new TrayPanel(window.Library, services.Messages, services.Updates,
            OpenMainWindow, OpenCall, () => OpenSettings(SettingsTab.General), () => OpenMessages(), Quit);
        tray = new TrayIcon(services.Recorder, services.Messages, services.Updates, ShowPanel, OpenMainWindow, () => OpenMessages(), Quit);
        // The tray icon becomes the recorder's notifier before the services start.
        services.Recorder.Notifier = tray;
        // Only the Windows update controller receives the IsInUse check.
        if (services.Updates is WindowsUpdateController controller) controller.AppInUse = IsInUse;
        window.Library.OpenSettings = OpenSettings;
        services.Recorder.PropertyChanged += RecorderChanged;
        // Announcements are queued on the dispatcher because Announce touches windows.
        services.Messages.Announced += announced => Dispatcher.BeginInvoke(() => Announce(announced));
        SystemEvents.PowerModeChanged += PowerChanged;
        AnnounceUpdate();
        ShowFirstWindow(e.Args);
        WatchFreeCalls();
        // The services start only after every handler above is attached, so changes raised while
        // they start reach those handlers.
        services.StartAsync();
        services.Messages.RunAsync(running.Token);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // SystemEvents is static, so this handler is removed explicitly.
        SystemEvents.PowerModeChanged -= PowerChanged;
        // Cancelling ends message polling and any pending wake delay before the services are
        // disposed.
        running.Cancel();
        window?.StopPlayer();
        tray?.Dispose();
        // Recording is stopped before the services are disposed. The claim is released last, so
        // another launch keeps finding this copy until the end.
        services?.Recorder.StopBeforeQuit();
        services?.Dispose();
        onlyCopy?.Dispose();
        base.OnExit(e);
    }

    /// Brings the existing main window to the front.
    public void OpenMainWindow()
    {
        OpenMainWindow(true);
    }

    private void OpenMainWindow(bool activate)
    {
        if (window == null) return;
        // With ShowActivated false, the window appears without taking focus. It is set back to
        // true so later calls activate normally.
        window.ShowActivated = activate;
        window.Show();
        window.ShowActivated = true;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        if (activate) window.Activate();
    }

    private void ShowForAnotherLaunch()
    {
        // A second launch brings the guide forward while it is open, and the main window
        // otherwise.
        if (onboardingWindow != null) onboardingWindow.Activate();
        else OpenMainWindow();
    }

    static bool StartsHidden(IReadOnlyList<string> arguments)
        => LoginItem.WasUsed(arguments) || AppLaunch.Has(arguments, AppLaunch.Hidden) || AppLaunch.Has(arguments, AppLaunch.AfterUpdate);

    /// <summary>
    /// In use means something is playing, or an app window is active while idle time is under two
    /// minutes. Since &amp;&amp; binds tighter than ||, the idle test qualifies only the
    /// active-window case.
    /// </summary>
    bool IsInUse()
        => window != null && (window.IsPlaying
                              || Windows.OfType<Window>().Any(open => open.IsActive) && UserActivity.Idle < LongestPauseWhileInUse);

    public void RememberWindowForUpdate()
    {
        // A visible window records whether it also had focus. Otherwise the key is removed, so the
        // next launch leaves the window hidden.
        if (window is { IsVisible: true })
            Settings.Set(WindowBeforeUpdateKey, window.IsActive ? WindowWasActive : WindowWasShown);
        else
            Settings.Remove(WindowBeforeUpdateKey);
    }

    private void RestoreWindowAfterUpdate()
    {
        var shape = Settings.GetString(WindowBeforeUpdateKey);
        // The key is removed before use, so the restore happens only once. Any other stored value
        // opens nothing.
        Settings.Remove(WindowBeforeUpdateKey);
        if (shape is WindowWasActive or WindowWasShown)
            OpenMainWindow(shape == WindowWasActive);
    }

    /// Brings Library to the front with one item open.
    public void OpenCall(long id)
    {
        window?.Library.Focus(id);
        OpenMainWindow();
    }

    /// Brings Library and the Settings view to the front.
    public void OpenSettings(SettingsTab tab)
    {
        window?.ShowSettings(tab);
        OpenMainWindow();
    }

    /// Brings Messages to the front, drilling in on one when an id is given.
    public void OpenMessages(long? id = null)
    {
        if (services == null) return;
        // The messages window is created on first use and reused by later calls.
        messagesWindow ??= new MessagesWindow(services.Messages, services.Shell);
        messagesWindow.Select(id);
        messagesWindow.Show();
        if (messagesWindow.WindowState == WindowState.Minimized) messagesWindow.WindowState = WindowState.Normal;
        messagesWindow.Activate();
    }

    /// Toggles the tray panel near the pointer, unless it was closed just now.
    private void ShowPanel()
    {
        if (panel == null) return;
        // A click while the panel is open hides it. ClosedJustNow stops a click that just closed
        // the panel from reopening it at once.
        if (panel.IsVisible) { panel.Hide(); return; }
        if (!panel.ClosedJustNow) panel.ShowNear(System.Windows.Forms.Cursor.Position.X);
    }

    public void QuitForUpdate() => Quit();

    private void Quit()
    {
        if (window != null) window.IsQuitting = true;
        if (messagesWindow != null) messagesWindow.IsQuitting = true;
        Shutdown();
    }

    /// The quiet confirmations of what the recorder just did.
    private void RecorderChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        // Every change of IsRecording, start or stop, re-checks the free-calls prompt before the
        // banner switch runs.
        if (change.PropertyName == nameof(RecorderModel.IsRecording))
        {
            PromptForFreeCalls();
        }

        switch (change.PropertyName)
        {
            // Only the start of a recording gets a banner. The Stop action checks IsRecording
            // again, since the recording may have ended before the click.
            case nameof(RecorderModel.IsRecording) when services.Recorder.IsRecording:
                banner.Show(new Banner(Glyph.Record, "Record", L.T("Recording started"),
                    services.Recorder.RecordingName ?? "",
                    L.T("Stop"), () => { if (services.Recorder.IsRecording) services.Recorder.Toggle(); }));
                break;
            // The offer is read once here, so the button label and the flag passed to View agree
            // even if the offer ends before the click.
            case nameof(RecorderModel.LastSaved) when services.Recorder.LastSaved is { } file:
                var offersFreeCalls = services.Library.TrialStatus?.IsOffer == true;
                banner.Show(new Banner(Glyph.Saved, "Good", L.T("Recording saved"),
                    Path.GetFileName(file), offersFreeCalls ? L.T("Transcribe Free") : L.T("View"), () => View(file, offersFreeCalls)), 8);
                PromptForFreeCalls(file);
                break;
            case nameof(RecorderModel.LastDiscarded) when services.Recorder.LastDiscarded is { } skipped:
                banner.Show(new Banner(Glyph.HangUp, "Secondary", L.T("{0} not answered", skipped),
                    L.T("Nobody spoke, so nothing was kept."), null, null));
                break;
        }
    }

    private void View(string file, bool offersFreeCalls)
    {
        var library = services.Library;
        var name = Path.GetFileName(file);
        // Matches by file name. If none matches it falls back on the first recording, and with an
        // empty library it just opens the main window.
        var recording = library.Recordings.FirstOrDefault(recording => recording.FileName == name)
                        ?? library.Recordings.FirstOrDefault();
        if (recording?.Id is not { } id) { OpenMainWindow(); return; }
        OpenCall(id);
        // The trial prompt is set only when the banner showed the offer and the offer still
        // stands.
        if (offersFreeCalls && library.TrialStatus?.IsOffer == true)
            library.TrialPrompt = new TrialPrompt(id, false);
    }

    /// One notification for a batch of new messages, about the first of them.
    private void Announce(IReadOnlyList<BroadcastMessage> announced)
    {
        // An empty batch shows nothing. With several messages, only the first is announced.
        if (announced.Count == 0) return;
        var message = announced[0];
        var summary = message.Summary.Length > 0 ? message.Summary : L.T("A message from Lanvovex");
        // A tray notification is used when the tray exists and system notifications are on.
        // Otherwise an in-app banner with an Open button is shown.
        if (tray is { } area && SystemNotifications.AreOn)
            area.Notify(message.Title, summary, () => OpenMessages(message.Id));
        else
            banner.Show(new Banner(Glyph.Megaphone, "Accent", message.Title, summary, L.T("Open"), () => OpenMessages(message.Id)), 12);
    }

    /// After waking, resumes transcriptions and checks for messages once the
    /// machine has had a moment to settle.
    private void PowerChanged(object? sender, PowerModeChangedEventArgs change)
    {
        // Only Resume starts the catch-up, and its task is not awaited.
        if (change.Mode == PowerModes.Resume) _ = CatchUpAfterWake();
    }

    private async Task CatchUpAfterWake()
    {
        // Cancellation at shutdown ends the wait and skips the catch-up.
        try { await Task.Delay(SettleAfterWake, running.Token); }
        catch (System.OperationCanceledException) { return; }
        // The work is queued on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            if (services == null) return;
            services.Library.ResumeTranscriptions();
            services.Messages.PollAsync(running.Token);
        });
    }

    /// What is new, once, after somebody installed an update.
    private void AnnounceUpdate()
    {
        var version = services.App.Version;
        var before = Settings.GetString("lastRunVersion");
        Settings.Set("lastRunVersion", version);
        // The current version is stored on every run. A banner appears only when a different
        // version was stored before: stored A and running B shows "Updated to B" once, and the
        // next run finds B and stays quiet. A first run with nothing stored shows nothing.
        if (before == null || before == version) return;
        banner.Show(new Banner(Glyph.Updated, "Accent", L.T("Updated to {0}", version),
            L.T("PelvoDor is up to date."), null, null));
    }

    /// <summary>
    /// Logs the full exception, shows only its message, and marks it handled so the app keeps
    /// running.
    /// </summary>
    private void Report(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        services?.Log.Write($"unhandled: {e.Exception}");
        MessageBox.Show(e.Exception.Message, "PelvoDor", MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
    }
}
