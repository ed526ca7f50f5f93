/*
 * Shows a Banner as a small borderless, topmost window in the bottom-right corner of the work
 * area. One window is made on first use and kept; each Show rebuilds its content from the record,
 * restarts the dismiss timer and fades it in. Dismiss runs from the timer, the close button or the
 * action button. It fades the window out and hides it, unless a newer Show has restarted the timer
 * meanwhile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// A toast: bottom right, no chrome, no taskbar button, no focus stolen, so it can appear over a
/// fullscreen meeting. Hides itself after the given time, or when closed or its button is pressed.
/// </summary>
public sealed class BannerPresenter
{
    private const double Margin = 12;
    private const double DetailLineHeight = 15;   // per line of the detail, so MaxHeight caps it to DetailLines
    private Window panel;
    private readonly DispatcherTimer dismissTimer = new();

    /// <summary>
    /// Each tick dismisses, and Dismiss stops the timer, so it fires once per Show.
    /// </summary>
    public BannerPresenter() => dismissTimer.Tick += (_, _) => Dismiss();

    public void Show(Banner banner, double seconds = 8)
    {
        // Stopped first so the previous banner's pending tick cannot dismiss this one.
        dismissTimer.Stop();
        panel ??= NewPanel();
        panel.Content = View(banner);
        // A window already on screen keeps its current opacity so the new content does not blink;
        // a hidden one starts at 0 to fade in.
        panel.Opacity = panel.IsVisible ? panel.Opacity : 0;
        panel.Show();   // sized from the content, which the layout has to have measured first
        panel.UpdateLayout();
        var area = SystemParameters.WorkArea;
        // With a 1920-wide work area and the roughly 382-pixel-wide card (332 content, 28 padding,
        // 2 border, 20 margin), Left is 1920 − 382 − 12 = 1526.
        panel.Left = area.Right - panel.ActualWidth - Margin;
        panel.Top = area.Bottom - panel.ActualHeight - Margin;
        panel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromSeconds(0.2)));
        dismissTimer.Interval = TimeSpan.FromSeconds(seconds);
        dismissTimer.Start();
    }

    public void Dismiss()
    {
        dismissTimer.Stop();
        var shown = panel;
        if (shown is null || !shown.IsVisible) return;
        var fade = new DoubleAnimation(0, TimeSpan.FromSeconds(0.25));
        // Hides only if no Show restarted the timer during the fade, so a banner that arrives
        // mid-fade stays up.
        fade.Completed += (_, _) => { if (!dismissTimer.IsEnabled) shown.Hide(); };
        shown.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// WPF requires WindowStyle.None for AllowsTransparency, which lets the rounded card and its
    /// shadow show without a window frame.
    /// </summary>
    private static Window NewPanel() => new()
    {
        WindowStyle = WindowStyle.None,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        ShowInTaskbar = false,
        ShowActivated = false,   // never takes focus
        Topmost = true,
        ResizeMode = ResizeMode.NoResize,
        SizeToContent = SizeToContent.WidthAndHeight,
        Focusable = false,
        FlowDirection = TextDirection.Interface   // follows the app's language
    };

    private FrameworkElement View(Banner banner)
    {
        var tint = Palette.Brush(banner.Tint);
        // Fixed width, so long titles and details are trimmed with an ellipsis instead of widening
        // the toast.
        var dock = new DockPanel { Width = 332 };

        var icon = new TextBlock
        {
            Text = banner.Glyph,
            FontFamily = (FontFamily)Application.Current.Resources["IconFont"],
            FontSize = 22,
            Foreground = tint,
            Width = 28,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, Margin, 0)
        };
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);

        var close = new Button
        {
            Style = (Style)Application.Current.Resources["IconButton"],
            Content = Glyph.Close,
            FontSize = 10,
            Width = 22,
            Height = 22,
            ToolTip = L.T("Dismiss"),
            Margin = new Thickness(8, 0, 0, 0)
        };
        close.Click += (_, _) => Dismiss();
        DockPanel.SetDock(close, Dock.Right);
        dock.Children.Add(close);

        if (banner.Button is { } label)
        {
            var act = new Button
            {
                Style = (Style)Application.Current.Resources["StrongButton"],
                Background = tint,
                Foreground = Brushes.White,
                Content = label,
                Height = 28,
                Padding = new Thickness(Margin, 0, Margin, 0),
                FontSize = 13,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // The action, if any, runs before the toast is dismissed; a label with no action only
            // dismisses.
            act.Click += (_, _) => { banner.Action?.Invoke(); Dismiss(); };
            DockPanel.SetDock(act, Dock.Right);
            dock.Children.Add(act);
        }

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock
        {
            Text = banner.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("Ink"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // For example DetailLines 2 allows wrapping and caps the height at 30, so text past the
        // second line is cut; with 1 it stays on one line.
        texts.Children.Add(new TextBlock
        {
            Text = banner.Detail,
            FontSize = 11,
            Foreground = Palette.Brush("Secondary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = banner.DetailLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
            LineHeight = DetailLineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            MaxHeight = DetailLineHeight * banner.DetailLines,
            Margin = new Thickness(0, 2, 0, 0)
        });
        // Added last so it fills the space the left and right docked children leave; the action
        // button, docked after close, sits just left of it.
        dock.Children.Add(texts);

        return new Border
        {
            Background = Palette.Brush("Card"),
            BorderBrush = Palette.Brush("Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, Margin, 14, Margin),
            Margin = new Thickness(10),
            Child = dock,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.2, Color = Colors.Black }
        };
    }
}
