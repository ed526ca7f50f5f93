/*
 * Draws a right-aligned row of rounded bars, one per value in Levels, keeping only the newest
 * values that fit the width. Each value becomes a height through Loudness, and Fade dims the older
 * bars. When the bound list raises collection changes, LevelsChanged subscribes Redraw so that
 * appended values repaint without rebinding.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PelvoDor.App;

public sealed class LevelBars : FrameworkElement
{
    public static readonly DependencyProperty LevelsProperty =
        DependencyProperty.Register(nameof(Levels), typeof(IEnumerable<float>), typeof(LevelBars),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, LevelsChanged));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(LevelBars),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FadeProperty =
        DependencyProperty.Register(nameof(Fade), typeof(bool), typeof(LevelBars),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaxBarHeightProperty =
        DependencyProperty.Register(nameof(MaxBarHeight), typeof(double), typeof(LevelBars),
            new FrameworkPropertyMetadata(32.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<float> Levels
    {
        get => (IEnumerable<float>)GetValue(LevelsProperty);
        set => SetValue(LevelsProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public bool Fade
    {
        get => (bool)GetValue(FadeProperty);
        set => SetValue(FadeProperty, value);
    }

    public double MaxBarHeight
    {
        get => (double)GetValue(MaxBarHeightProperty);
        set => SetValue(MaxBarHeightProperty, value);
    }

    /// <summary>
    /// Maps an amplitude to 0..1 on a decibel scale from -50 dB to 0 dB, clamped. For example, 0.1
    /// is -20 dB, which gives 30/50 = 0.6. Zero or negative levels give 0, since the logarithm is
    /// undefined there.
    /// </summary>
    public static float Loudness(float level) =>
        level > 0 ? float.Min(1, float.Max(0, (20 * float.Log10(level) + 50) / 50)) : 0;

    protected override void OnRender(DrawingContext drawing)
    {
        // Each bar takes 5 pixels, 3 drawn plus a 2-pixel gap, so a 300-pixel width fits 60 bars,
        // capped at 110.
        var count = int.Min(110, (int)(ActualWidth / 5));
        var all = Levels?.ToList() ?? [];
        var visible = all.Skip(int.Max(0, all.Count - count)).ToList();
        var left = ActualWidth - visible.Count * 5;

        for (var index = 0; index < visible.Count; index++)
        {
            var height = double.Max(2, Loudness(visible[index]) * double.Min(MaxBarHeight, ActualHeight));
            // Opacity ramps by slot rather than by value, from 0 at the leftmost slot to 1 at the
            // rightmost. int.Max keeps a single slot from dividing by zero.
            var faded = (double)(count - visible.Count + index) / int.Max(1, count - 1);
            drawing.PushOpacity(Fade ? 0.25 + 0.75 * faded : 1);
            drawing.DrawRoundedRectangle(Fill, null,
                new Rect(left + index * 5, (ActualHeight - height) / 2, 3, height),
                radiusX: 1.5, radiusY: 1.5);
            // Popping after each bar keeps opacities from compounding.
            drawing.Pop();
        }
    }

    // IEnumerable has no collection-changed notification, so watch the bound list directly.
    private static void LevelsChanged(DependencyObject target, DependencyPropertyChangedEventArgs change)
    {
        var bars = (LevelBars)target;
        // Detaching from the old list stops it repainting this control after a rebind.
        if (change.OldValue is INotifyCollectionChanged previous)
            previous.CollectionChanged -= bars.Redraw;
        if (change.NewValue is INotifyCollectionChanged current)
            current.CollectionChanged += bars.Redraw;
    }

    private void Redraw(object sender, NotifyCollectionChangedEventArgs change) => InvalidateVisual();
}
