using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PelvoDor.App;

/// <summary>
/// Builds a TextBlock's inlines from highlighted text: either a snippet whose
/// matches are marked with «» and shown bold, or a document with the ranges
/// of its matches given separately. Everything is rendered as plain runs, so
/// nothing in the text is ever parsed as markup.
/// </summary>
public static class Highlighting
{
    public static string GetSnippet(DependencyObject target) => (string)target.GetValue(SnippetProperty);
    public static void SetSnippet(DependencyObject target, string value) => target.SetValue(SnippetProperty, value);

    public static readonly DependencyProperty SnippetProperty =
        DependencyProperty.RegisterAttached("Snippet", typeof(string), typeof(Highlighting),
            new PropertyMetadata(null, SnippetChanged));

    static void SnippetChanged(DependencyObject target, DependencyPropertyChangedEventArgs change)
    {
        if (target is not TextBlock text) return;

        // A null snippet renders as empty, which clears the block.
        string snippet = (string)change.NewValue ?? "";
        text.Inlines.Clear();

        bool inMatch = false;
        // The first chunk lies before any «, so it is plain. Every later chunk opens inside a
        // match that runs to its first ». For example, "a «b» c «d»" gives "a ", bold "b", " c ",
        // bold "d". An unclosed « leaves the rest bold, and extra » marks are dropped rather than
        // shown.
        foreach (string chunk in snippet.Split('«'))
        {
            // » ends a match; whatever follows it in the same chunk is plain.
            string[] parts = chunk.Split('»');
            for (int part = 0; part < parts.Length; part++)
            {
                // Empty pieces, for example from adjacent markers, add no run.
                if (parts[part].Length == 0) continue;
                Run run = new(parts[part]);
                if (inMatch && part == 0) run.FontWeight = FontWeights.Bold;
                text.Inlines.Add(run);
            }
            // From here on, every chunk starts inside a match.
            inMatch = true;
        }
    }

    public static string GetText(DependencyObject target) => (string)target.GetValue(TextProperty);
    public static void SetText(DependencyObject target, string value) => target.SetValue(TextProperty, value);

    public static IReadOnlyList<TextHighlight>? GetRanges(DependencyObject target) =>
        (IReadOnlyList<TextHighlight>?)target.GetValue(RangesProperty);
    public static void SetRanges(DependencyObject target, IReadOnlyList<TextHighlight>? value) =>
        target.SetValue(RangesProperty, value);

    /// <summary>
    /// Text and Ranges share one callback, so changing either re-renders with the current value of
    /// the other.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Highlighting),
            new PropertyMetadata(null, RangesChanged));

    public static readonly DependencyProperty RangesProperty =
        DependencyProperty.RegisterAttached("Ranges", typeof(IReadOnlyList<TextHighlight>), typeof(Highlighting),
            new PropertyMetadata(null, RangesChanged));

    /// <summary>
    /// Renders the text with its match ranges highlighted. The runs are slices
    /// of the text, split where ranges start and stop. Ranges outside the text
    /// are ignored, and ranges are drawn in order of their start.
    /// </summary>
    static void RangesChanged(DependencyObject target, DependencyPropertyChangedEventArgs change)
    {
        if (target is not TextBlock text) return;

        string document = GetText(text) ?? "";
        // Only ranges lying wholly inside the text are kept. OrderBy is stable, so among ranges
        // with the same start the first given is drawn and the rest are dropped.
        IEnumerable<TextHighlight> ordered = GetRanges(text)?
            .Where(range => range.Start >= 0 && range.Start + range.Length <= document.Length)
            .OrderBy(range => range.Start)
            .ToList() ?? [];

        text.Inlines.Clear();

        // End of the text already emitted. Ranges (0,5) and (3,4) draw only the first, because 3
        // is less than 5.
        int copied = 0;
        foreach (TextHighlight range in ordered)
        {
            // A range starting inside one already drawn is dropped rather than
            // rendered twice.
            if (range.Start < copied) continue;

            // Plain gap between the previous match and this one.
            if (range.Start > copied)
                text.Inlines.Add(new Run(document[copied..range.Start]));

            // The current match has a colour of its own.
            text.Inlines.Add(new Run(document[range.Start..(range.Start + range.Length)])
            {
                Background = Palette.Brush(range.IsCurrent ? "CurrentMatch" : "Match")
            });
            copied = range.Start + range.Length;
        }

        // Plain tail after the last match. For example, "hello world" with range (6,5) gives
        // "hello " and a highlighted "world".
        if (copied < document.Length)
            text.Inlines.Add(new Run(document[copied..]));
    }
}
