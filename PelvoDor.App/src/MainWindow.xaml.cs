using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PelvoDor.Core;

namespace PelvoDor.App;

public partial class MainWindow : Window
{
    readonly AppServices services;
    readonly TrialPromptViewModel trialPrompt;
    bool isOfferingLanguage;
    bool showsTrialPrompt;
    // The keyboard focus a read-only trial prompt displaced. Kept alongside
    // showsTrialPrompt so focus is returned only if someone else has not
    // already replaced it (searching, button bars, ...).
    IInputElement? focusedBeforeTrialPrompt;
    SettingsPage? settings;
    PlayerModel? player;
    CallDetailViewModel? played;

    public MainWindow(AppServices services)
    {
        this.services = services;
        Library = new LibraryViewModel(services.Library, services.Recorder, Dispatcher);
        // DataContext is set before InitializeComponent, so XAML bindings resolve against Library
        // as they load.
        DataContext = Library;
        InitializeComponent();
        TextDirection.Apply(this);
        // SourceInitialized fires once the window has its native handle.
        SourceInitialized += (_, _) => ShareSheet.Prepare(this, services.Log);
        // The XAML size is the preferred size; on a display smaller than
        // even its minimum it is clamped to the work area rather than let
        // half the window fall off screen.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        SidebarView.PermissionHost.Content = new PermissionStatus(services.Permissions);
        trialPrompt = new TrialPromptViewModel(Library, services.Settings, services.Shell, Dispatcher);
        TrialPromptCard.DataContext = trialPrompt;
        // Every visibility change re-evaluates the prompt, including Hide on close.
        IsVisibleChanged += (_, _) => Appeared();
        Library.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(LibraryViewModel.TrialPrompt)) ShowTrialPrompt();
            if (change.PropertyName == nameof(LibraryViewModel.Detail)) HostPlayer();
            // Choosing a recording or starting to record closes the settings overlay.
            if (change.PropertyName == nameof(LibraryViewModel.Selection) && Library.Selection != null) HideSettings();
        };
        services.Recorder.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(RecorderModel.IsRecording) && services.Recorder.IsRecording)
                HideSettings();
        };
        // When the recording being played is trashed, the player lets go of its file.
        Library.WillTrash = Unload;
        HostPlayer();

        // The predicate keeps Ctrl+R and Ctrl+, inert while the trial prompt shows.
        InputBindings.Add(new KeyBinding(new Command(services.Recorder.Toggle, () => !showsTrialPrompt), Key.R,
            ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => Library.OpenSettings(SettingsTab.General), () => !showsTrialPrompt),
            Key.OemComma, ModifierKeys.Control));
        // Following Chrome and Firefox: Ctrl+F searches, Ctrl+G steps forward,
        // Ctrl+Shift+G steps back, and F3 steps as well.
        InputBindings.Add(new KeyBinding(new Command(SearchTranscript), Key.F, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => StepThroughMatches(1)), Key.G, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => StepThroughMatches(-1)), Key.G,
            ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new Command(() => StepThroughMatches(1)), Key.F3, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(new Command(() => StepThroughMatches(-1)), Key.F3, ModifierKeys.Shift));
    }

    public LibraryViewModel Library { get; }
    public bool IsQuitting { get; set; }
    public bool IsPlaying => player?.IsPlaying == true;

    // Set by App while the language screen is up, and cleared when it closes.
    // Nothing else needs to know about it.
    public bool IsOfferingLanguage
    {
        get => isOfferingLanguage;
        set { isOfferingLanguage = value; ShowTrialPrompt(); }
    }

    void Appeared()
    {
        // Browsing the library is what asks about the trial.
        if (IsVisible) services.Account.LoadTrialOfferAsync();
        ShowTrialPrompt();
    }

    void ShowTrialPrompt()
    {
        var prompt = Library.TrialPrompt;
        var shows = prompt is not null && IsVisible && !isOfferingLanguage;
        // Acts only on a change, so repeated calls neither re-capture focus nor re-run Appear.
        if (shows == showsTrialPrompt) return;
        showsTrialPrompt = shows;

        if (prompt is not null && shows)
        {
            // Focus held outside this window is not remembered and so never pulled back.
            focusedBeforeTrialPrompt = Keyboard.FocusedElement is DependencyObject focused && IsInside(this, focused)
                ? Keyboard.FocusedElement
                : null;
            TrialPromptHost.Visibility = Visibility.Visible;
            trialPrompt.Appear(prompt);
        }
        else
        {
            trialPrompt.Disappear();
            TrialPromptHost.Visibility = Visibility.Collapsed;
            // Focus is restored only if the element can still take it.
            if (focusedBeforeTrialPrompt is UIElement { IsVisible: true, IsEnabled: true } previous) previous.Focus();
            focusedBeforeTrialPrompt = null;
        }
    }

    static bool IsInside(DependencyObject container, DependencyObject element)
    {
        for (var current = element; current != null; current = ParentOf(current))
            if (current == container) return true;
        return false;
    }

    /// <summary>
    /// Prefers the visual parent. It falls back to the logical parent for non-visual elements, or
    /// where there is no visual parent.
    /// </summary>
    static DependencyObject? ParentOf(DependencyObject element) =>
        (element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element) : null)
        ?? LogicalTreeHelper.GetParent(element);

    // The prompt is a modal choice, so Tab and clicks cannot step outside it.
    // Focus only *grabbing* somewhere else is put back; a focus we focus
    // ourselves, and the way out of the window, are never interfered with.
    protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnPreviewGotKeyboardFocus(e);
        if (!showsTrialPrompt || e.NewFocus is not DependencyObject newFocus) return;
        // Moves within the prompt, and focus leaving the window, pass through.
        if (IsInside(TrialPromptHost, newFocus) || !IsInside(this, newFocus)) return;

        e.Handled = true;
        // If focus is already in the prompt, cancelling the move is enough. Otherwise the prompt
        // is focused after this focus change has been handled.
        if (Keyboard.FocusedElement is DependencyObject current && IsInside(TrialPromptHost, current)) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            (Action)TrialPromptCard.FocusFirst);
    }

    // Escape anywhere in the window is "stay" - the only action the user can
    // take that needs no button first. Consulted here rather than as a
    // window-level accelerator so it works wherever the prompt has focus.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Handled keeps Escape from reaching any other control.
        if (!showsTrialPrompt || e.Key != Key.Escape) return;

        trialPrompt.Cancel();
        e.Handled = true;
    }

    public void ShowSettings(SettingsTab tab)
    {
        // The page is built once and reused; later calls only switch its tab.
        if (settings is null)
        {
            settings = new SettingsPage(services);
            settings.AdvancedPane.AgentAccessHost.Content = new AgentAccessView { DataContext = services.Agents };
            // Closing the page only hides the overlay, so the same instance is shown next time.
            settings.Closed += (_, _) => HideSettings();
            SettingsHost.Content = settings;
        }

        settings.Tab = tab;
        SettingsHostFrame.Visibility = Visibility.Visible;
    }

    public void HideSettings() => SettingsHostFrame.Visibility = Visibility.Collapsed;

    // True while the window is showing a transcript for search to apply to.
    bool ShowsTranscript =>
        !showsTrialPrompt
        && SettingsHostFrame.Visibility != Visibility.Visible
        && DetailView.IsVisible
        && Library.Detail is { HasTranscript: true };

    void SearchTranscript()
    {
        if (ShowsTranscript) DetailView.FocusTranscriptSearch();
    }

    void StepThroughMatches(int by)
    {
        // Stepping needs a transcript search already in progress.
        if (ShowsTranscript && Library.Detail is { IsSearchingTranscript: true } detail) detail.Step(by);
    }

    public void StopPlayer()
    {
        player?.Dispose();
        // Cleared so IsPlaying reads false and further calls do nothing.
        player = null;
    }

    void HostPlayer()
    {
        // Detaches from the previous detail first, so its IsPlayable changes no longer drive the
        // new player.
        if (played != null) played.PropertyChanged -= DetailChanged;
        StopPlayer();
        played = Library.Detail;
        // Cleared before the null check, so no detail means no player view.
        DetailView.Player.Content = null;
        if (played is not { } detail) return;

        // The handlers below capture this model, not the field, so they stay bound to this player.
        var model = player = new PlayerModel(Dispatcher, services.Log);
        DetailView.Player.Content = new PlayerView { DataContext = model };
        detail.PropertyChanged += DetailChanged;
        detail.PlayFrom = time =>
        {
            model.Seek(time);
            // Starts playback only when paused, since toggling would otherwise pause it.
            if (!model.IsPlaying) model.TogglePlayback();
        };

        model.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName is nameof(PlayerModel.CurrentTime) or nameof(PlayerModel.IsPlaying))
                detail.Playback(model.CurrentTime, model.IsPlaying);
        };
        // A detail that is not playable yet is loaded later by DetailChanged.
        if (detail.IsPlayable) model.Load(detail.FilePath);
    }

    // A title rename changes the file, and the media element holds it open.
    void DetailChanged(object? sender, PropertyChangedEventArgs change)
    {
        if (change.PropertyName != nameof(CallDetailViewModel.IsPlayable) || played is not { } detail || player is null) return;
        if (detail.IsPlayable) player.Load(detail.FilePath);
        else player.Unload();
    }

    void Unload(Recording recording)
    {
        if (played?.Id == recording.Id) player?.Unload();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Saves on every close attempt, including the hide-only path.
        Library.Detail?.Save();
        if (!IsQuitting)
        {
            // Unless quitting, closing only hides the window. base runs afterwards, so Closing
            // handlers see the cancel.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Both are started on every activation and not awaited.
        services.Library.SyncFolderAsync();
        services.Recorder.RefreshDevicesAsync();
    }
}
