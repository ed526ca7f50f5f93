/*
 * Draws a waveform strip and turns mouse presses on it into seek requests. OnRender works out how
 * many bars fit the width, draws the played ones at full opacity and the rest faded, and records
 * the played count in drawnPlayedBars. ProgressChanged compares a fresh count against that record
 * and redraws only when a bar boundary is crossed. A left press captures the mouse, and each move
 * until release raises SeekRequested with a width fraction. The automation peer exposes
 * PositionText as a read-only value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media;
using System.Windows.Input;
using PelvoDor.Audio;

namespace PelvoDor.App;

/// <summary>
/// One waveform strip: the bars up to the playhead drawn in full, the rest
/// faded. Clicking or dragging on it asks to seek to that fraction of its width.
/// </summary>
public sealed class Lane : FrameworkElement
{
    /// <summary>Distance from one bar to the next, and a bar's width.</summary>
    const double Step = 5;
    /// <summary>
    /// With a step of 5 and a width of 3, neighbouring bars are separated by a 2-pixel gap.
    /// </summary>
    const double BarWidth = 3;

    /// <summary>What lies ahead of the playhead, and the line drawn when there
    /// are no peaks.</summary>
    const double UnplayedOpacity = 0.45;
    const double EmptyOpacity = 0.25;

    /// <summary>
    /// Raised with a fraction from 0 to 1 of the strip's width.
    /// </summary>
    public event Action<double>? SeekRequested;

    public IReadOnlyList<float>? Peaks
    {
        get => (IReadOnlyList<float>?)GetValue(PeaksProperty);
        set => SetValue(PeaksProperty, value);
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public static readonly DependencyProperty PeaksProperty =
        DependencyProperty.Register(nameof(Peaks), typeof(IReadOnlyList<float>), typeof(Lane),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Unlike Peaks and Fill, this has no AffectsRender, so ProgressChanged decides when a redraw
    /// is needed.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(Lane),
            new FrameworkPropertyMetadata(0.0, ProgressChanged));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(Lane),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>How many bars were drawn as played at the last render. The
    /// picture only changes when progress crosses a bar (ProgressChanged).</summary>
    int drawnPlayedBars = -1;

    public string PositionText { get; set; } = "";

    /// <summary>
    /// Floors to whole bars, with at least one: a width of 103 gives 20, and a zero width still
    /// gives 1.
    /// </summary>
    static int BarCount(double width) => Math.Max(1, (int)(width / Step));

    protected override void OnRender(DrawingContext drawing)
    {
        double width = ActualWidth, height = ActualHeight;
        // A transparent rather than null brush makes the whole strip hit-testable, so clicks
        // between bars still reach the mouse handlers.
        drawing.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

        IReadOnlyList<float>? peaks = Peaks;
        int bars = BarCount(width);
        int played = Waveform.PlayedBars(bars, Progress);
        // Kept so ProgressChanged can skip redraws that would produce the same picture.
        drawnPlayedBars = played;

        // With no peaks at all, draw a thin line instead.
        if (peaks == null || peaks.Count == 0)
        {
            drawing.PushOpacity(EmptyOpacity);
            // A 2-pixel band centred on the middle: at height 40 it spans y 19 to 21.
            drawing.DrawRectangle(Fill, null, new Rect(0, height / 2 - 1, width, 2));
            drawing.Pop();
            return;
        }

        DrawBars(drawing, peaks, bars, 0, played, height);
        // The opacity applies to every bar drawn until the Pop.
        drawing.PushOpacity(UnplayedOpacity);
        DrawBars(drawing, peaks, bars, played, bars, height);
        drawing.Pop();
    }

    void DrawBars(DrawingContext drawing, IReadOnlyList<float> peaks, int bars, int from, int to, double height)
    {
        for (int bar = from; bar < to; bar++)
        {
            // Bars are centred vertically: at height 40, a bar 10 tall starts at y 15.
            double barHeight = Waveform.BarHeight(Waveform.BarPeak(peaks, bar, bars), height);
            drawing.DrawRoundedRectangle(Fill, null,
                new Rect(
                    bar * Step,
                    (height - barHeight) / 2,
                    BarWidth,
                    barHeight),
                1.5, 1.5);
        }
    }

    /// <summary>Drag and click to scrub.</summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Capturing keeps move events coming while the pointer is dragged outside the strip.
        CaptureMouse();
        RequestSeek(e);
        e.Handled = true;
    }

    /// <summary>
    /// Moves only seek during a drag, since capture is held only between press and release.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { if (IsMouseCaptured) RequestSeek(e); }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    void RequestSeek(MouseEventArgs e)
    {
        if (ActualWidth <= 0) return;
        // Clamping keeps a drag past either edge at 0 or 1.
        SeekRequested?.Invoke(Math.Clamp(e.GetPosition(this).X / ActualWidth, 0, 1));
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new Peer(this);

    static void ProgressChanged(DependencyObject target, DependencyPropertyChangedEventArgs change)
    {
        Lane lane = (Lane)target;
        // Uses the current ActualWidth, so a progress change that leaves the played bar count
        // unchanged causes no redraw.
        if (Waveform.PlayedBars(BarCount(lane.ActualWidth), lane.Progress) != lane.drawnPlayedBars)
            lane.InvalidateVisual();
    }

    sealed class Peer : FrameworkElementAutomationPeer, IValueProvider
    {
        public Peer(Lane owner) : base(owner) { }
        public bool IsReadOnly => true;
        public string Value => ((Lane)Owner).PositionText;
        /// <summary>
        /// Does nothing, matching IsReadOnly.
        /// </summary>
        public void SetValue(string value) { }
        public override object GetPattern(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Value ? this : base.GetPattern(patternInterface);
    }
}
