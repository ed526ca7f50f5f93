using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PelvoDor.App;

/// <summary>
/// Turns <c>[label](target)</c> marks into real links in a <see cref="TextBlock"/>.
/// </summary>
public static partial class LinkText
{
    public static void Show(TextBlock block, string markdown, Action<string> open)
    {
        block.Inlines.Clear();
        int cursor = 0;
        // Each label and each target must be non-empty. A label cannot contain "]". A target ends
        // at its first ")".
        foreach (Match match in Link().Matches(markdown))
        {
            if (match.Index > cursor) block.Inlines.Add(new Run(markdown[cursor..match.Index]));
            string target = match.Groups[2].Value;
            var link = new Hyperlink(new Run(match.Groups[1].Value));
            // A resource reference, so the link colour follows a later palette switch.
            link.SetResourceReference(TextElement.ForegroundProperty, "Palette.Accent");
            // Each closure captures its own target, so each link opens its own address.
            link.Click += (_, _) => open(target);
            block.Inlines.Add(link);
            cursor = match.Index + match.Length;
        }
        // Text after the last link, or the whole text when there are no links, stays plain.
        if (cursor < markdown.Length) block.Inlines.Add(new Run(markdown[cursor..]));
    }

    /// The same text flattened to its label, for anywhere a link is not wanted.
    public static string Plain(string markdown) => Link().Replace(markdown, "$1");

    [GeneratedRegex(@"\[([^\]]+)\]\(([^)]+)\)")]
    private static partial Regex Link();
}
