/*
 * Playback strip bound to a PlayerModel. It mirrors the model's state into a play button, two
 * waveform lanes, a time readout and a speed button, and sends seeks, rate and channel choices
 * back. The model is followed only while the control is loaded: Follow moves the PropertyChanged
 * subscription, and every change runs a full Refresh. While loaded, the strip also hooks its
 * window's PreviewKeyDown so Space toggles playback unless the focused element needs the key.
 * Unloaded drops both hooks.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PelvoDor.Audio;
using PelvoDor.Core;

namespace PelvoDor.App;

public partial class PlayerView : UserControl
{
    /// <summary>
    /// Model whose PropertyChanged is subscribed; null while unloaded or when DataContext is not a
    /// PlayerModel.
    /// </summary>
    PlayerModel? player;
    /// <summary>
    /// Window whose PreviewKeyDown is hooked, kept so the handler can be removed later.
    /// </summary>
    Window? window;

    public PlayerView()
    {
        InitializeComponent();
        AutomationProperties.SetName(YouLane, L.T("{0}, playback position", L.T("You")));
        AutomationProperties.SetName(ThemLane, L.T("{0}, playback position", L.T("Them")));
        YouLane.SeekRequested += SeekTo;
        ThemLane.SeekRequested += SeekTo;
        // Before Loaded, a context change follows nothing; the Loaded handler picks the context up
        // then.
        DataContextChanged += (_, _) => Follow(IsLoaded ? DataContext as PlayerModel : null);
        Loaded += (_, _) => { Follow(DataContext as PlayerModel); WatchKeysOf(Window.GetWindow(this)); };
        Unloaded += (_, _) => { Follow(null); WatchKeysOf(null); };
        // With no player this shows the empty state: play disabled and the speed text starting
        // with 1×.
        Refresh();
    }

    /// The "m:ss" clock for a moment in a recording, truncated to whole seconds.
    public static string Clock(double time) => Core.Clock.Text(Math.Floor(time));

    /// A playback rate as the user reads it: "1×", "1.5×". Two decimals already
    /// rule out the binary float representation error every listed rate has.
    public static string RateText(float rate) => rate == MathF.Round(rate)
        // Written out because the string is an element of the translated pattern,
        // never a translatable whole itself.
        ? string.Create(CultureInfo.InvariantCulture, $"{(int)rate}×")
        : $"{rate.ToString("0.##", CultureInfo.CurrentCulture)}×";

    /// <summary>
    /// Both and any other mode add nothing. Listening only to them at rate 1.5 reads "1.5×"
    /// followed by " · " and the Them label.
    /// </summary>
    public static string ChannelSuffix(ChannelMode mode) => mode switch {
        ChannelMode.Them => " · " + L.T("Them"),
        ChannelMode.Me => " · " + L.T("You"),
        _ => ""
    };

    void Follow(PlayerModel? followed)
    {
        // Following the same model again, or null after null, is a no-op, so a repeated Loaded
        // never subscribes twice.
        if (ReferenceEquals(player, followed)) return;
        // Unsubscribing first stops an old model from driving this view.
        if (player != null) player.PropertyChanged -= PlayerChanged;
        player = followed;
        if (player != null) player.PropertyChanged += PlayerChanged;
        Refresh();
    }

    void WatchKeysOf(Window? watched)
    {
        // Same swap as Follow, so only one window at a time feeds KeyPressed.
        if (window != null) window.PreviewKeyDown -= KeyPressed;
        window = watched;
        if (window != null) window.PreviewKeyDown += KeyPressed;
    }

    void PlayerChanged(object? sender, PropertyChangedEventArgs change) => Refresh();

    void Refresh()
    {
        // Every value falls back when no player is followed, so Refresh runs safely with player
        // null.
        var isPlaying = player?.IsPlaying == true;
        var duration = player?.Duration ?? 0;
        var current = player?.CurrentTime ?? 0;
        var failure = player?.Failure;
        var peaks = player?.Peaks;

        // A zero duration disables play and also keeps fraction at 0 below, avoiding a division by
        // zero.
        PlayButton.IsEnabled = duration > 0;
        PlayGlyph.Text = isPlaying ? Glyph.Pause : Glyph.Play;
        PlayButton.ToolTip = isPlaying ? L.T("Pause (Space)") : L.T("Play (Space)");
        AutomationProperties.SetName(PlayButton, isPlaying ? L.T("Pause") : L.T("Play"));
        // Hidden, not Collapsed, keeps the lanes' layout space while the failure notice shows.
        Lanes.Visibility = failure == null ? Visibility.Visible : Visibility.Hidden;
        FailureNotice.Visibility = failure == null ? Visibility.Collapsed : Visibility.Visible;
        FailureText.Text = failure ?? "";
        // The preparing indicator shows only while there is no failure.
        Preparing.Visibility = failure == null && player?.IsPreparing == true ? Visibility.Visible : Visibility.Collapsed;

        // Example: 30 s into a 120 s recording gives 0.25, the progress for both lanes.
        var fraction = duration > 0 ? current / duration : 0.0;
        var position = L.T("{0} of {1}", Clock(current), Clock(duration));
        // Peaks index 0 feeds the Them lane and index 1 the You lane; with a single entry the You
        // lane gets none.
        YouLane.Peaks = peaks is { Count: > 1 } ? peaks[1] : null;
        ThemLane.Peaks = peaks is { Count: > 0 } ? peaks[0] : null;
        YouLane.Progress = fraction;
        ThemLane.Progress = fraction;
        YouLane.PositionText = position;
        ThemLane.PositionText = position;
        CurrentTimeText.Text = Clock(current);
        DurationText.Text = " / " + Clock(duration);
        SpeedButton.Content = RateText(player?.Rate ?? 1) + ChannelSuffix(player?.ChannelMode ?? default);
    }

    void TogglePlayback(object sender, RoutedEventArgs e) => player?.TogglePlayback();

    /// <summary>
    /// A lane reports a fraction of the length, which becomes seconds: 0.5 of 90 s seeks to 45 s.
    /// Ignored while nothing is loaded.
    /// </summary>
    void SeekTo(double fraction)
    {
        if (player is { Duration: > 0 } playing) playing.Seek(playing.Duration * fraction);
    }

    void ShowSpeedMenu(object sender, RoutedEventArgs e)
    {
        // The menu is built anew on each click, so its checks show the model's current rate and
        // channel.
        if (player is not { } playing) return;
        var menu = new ContextMenu { PlacementTarget = SpeedButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(Heading(L.T("Speed")));
        // The lambdas capture playing, so a choice applies to the model followed when the menu
        // opened.
        foreach (var rate in PlayerModel.Rates)
            menu.Items.Add(Choice(RateText(rate), playing.Rate == rate, () => playing.Rate = rate));
        menu.Items.Add(new Separator());
        menu.Items.Add(Heading(L.T("Listen to")));
        menu.Items.Add(Choice(L.T("Both sides"), playing.ChannelMode == ChannelMode.Both, () => playing.ChannelMode = ChannelMode.Both));
        menu.Items.Add(Choice(L.T("Only them"), playing.ChannelMode == ChannelMode.Them, () => playing.ChannelMode = ChannelMode.Them));
        menu.Items.Add(Choice(L.T("Only you"), playing.ChannelMode == ChannelMode.Me, () => playing.ChannelMode = ChannelMode.Me));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Disabled item used as a section label.
    /// </summary>
    static MenuItem Heading(string text) => new() { Header = text, IsEnabled = false };

    /// <summary>
    /// A click may toggle the check, but the menu is discarded and rebuilt next time, so the model
    /// alone holds the choice.
    /// </summary>
    static MenuItem Choice(string text, bool isChosen, Action choose)
    {
        var item = new MenuItem { Header = text, IsCheckable = true, IsChecked = isChosen };
        item.Click += (_, _) => choose();
        return item;
    }

    void KeyPressed(object sender, KeyEventArgs e)
    {
        // Repeats are ignored, so holding Space toggles once. Any modifier also leaves the key
        // alone.
        if (e.Key != Key.Space || e.IsRepeat || Keyboard.Modifiers != ModifierKeys.None) return;
        // The hook is window-wide, so a hidden strip or one with nothing loaded must not act.
        if (!IsVisible || player is not { Duration: > 0 }) return;
        // Typing a space or pressing a focused button keeps its normal meaning.
        if (KeepsSpace(Keyboard.FocusedElement)) return;
        player.TogglePlayback();
        // Handled in the preview pass so the focused element, PlayButton included, does not also
        // act on this Space.
        e.Handled = true;
    }

    /// A focused text field, an editable dropdown, a menu item or any button but
    /// play-pause needs the keystroke itself.
    bool KeepsSpace(IInputElement? focused) => focused switch {
        TextBoxBase or PasswordBox or MenuItem => true,
        ComboBox { IsEditable: true } => true,
        ButtonBase button => button != PlayButton,
        _ => false
    };
}
