/*
 * Places the panel's children in rows that wrap once the next child would pass the available
 * width. The measure pass lets each child take the size it asks for, then Rows groups the children
 * by those desired sizes. The arrange pass builds the rows again with the final width, so it
 * depends on the DesiredSize values from measure. Rows are stacked with Spacing between them, and
 * each child is centred vertically within its row's height.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

/// <summary>
/// Lays its children out left to right, wrapping onto a new row when a row is full, and centres
/// each row when <see cref="IsCentered"/> is set.
/// </summary>
public sealed class FlowLayout : Panel
{
    /// <summary>
    /// One line of children, with the summed width of the children and the gaps between them, and
    /// the height of the tallest child.
    /// </summary>
    private sealed class Row
    {
        public List<UIElement> Items { get; } = new();
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// Affects measure because the gap changes where rows break and the total height.
    /// </summary>
    public static readonly DependencyProperty SpacingProperty =
        DependencyProperty.Register(nameof(Spacing), typeof(double), typeof(FlowLayout),
            new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Affects only arrange: centring moves children sideways without changing any size.
    /// </summary>
    public static readonly DependencyProperty IsCenteredProperty =
        DependencyProperty.Register(nameof(IsCentered), typeof(bool), typeof(FlowLayout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsArrange));

    /// Horizontal and vertical gap between children.
    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// Centre each row when it is narrower than the panel.
    public bool IsCentered
    {
        get => (bool)GetValue(IsCenteredProperty);
        set => SetValue(IsCenteredProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // No constraint: every child measured at the size it asks for.
        foreach (UIElement child in InternalChildren) child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var rows = Rows(availableSize.Width);
        // Example with Spacing 6: rows 100×20 and 80×30 give a width of 100 and a height of
        // 20+30+6 = 56.
        var width = rows.Count == 0 ? 0 : rows.Max(row => row.Width);
        var height = rows.Sum(row => row.Height) + Spacing * Math.Max(0, rows.Count - 1);
        // With an infinite width the widest row is reported; otherwise the result is capped at the
        // available width.
        return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        foreach (var row in Rows(finalSize.Width))
        {
            // The offset is clamped at 0, so a row wider than the panel starts at the left edge.
            double x = IsCentered ? Math.Max(0, (finalSize.Width - row.Width) / 2) : 0;
            foreach (UIElement child in row.Items)
            {
                var size = child.DesiredSize;
                // Example: in a row 30 high, a child 20 high is placed 5 below the row's top.
                child.Arrange(new Rect(x, y + (row.Height - size.Height) / 2, size.Width, size.Height));
                x += size.Width + Spacing;
            }
            y += row.Height + Spacing;
        }
        return finalSize;
    }

    /// <summary>
    /// Example with width 100 and Spacing 6: a row already 60 wide cannot take a child 40 wide,
    /// because 60+6+40 = 106.
    /// </summary>
    private List<Row> Rows(double width)
    {
        var rows = new List<Row> { new() };
        foreach (UIElement child in InternalChildren)
        {
            // Collapsed children go into no row, so arrange never gives them a position.
            if (child.Visibility == Visibility.Collapsed) continue;
            var size = child.DesiredSize;
            var row = rows[^1];
            // A child wider than the panel still goes on a row of its own, because an empty row
            // never breaks.
            if (row.Items.Count > 0 && row.Width + Spacing + size.Width > width) { row = new Row(); rows.Add(row); }
            row.Width += row.Items.Count == 0 ? size.Width : Spacing + size.Width;
            row.Items.Add(child);
            row.Height = Math.Max(row.Height, size.Height);
        }
        // Only the seeded first row can be empty, which happens when there are no visible
        // children.
        return rows.Where(row => row.Items.Count > 0).ToList();
    }
}
