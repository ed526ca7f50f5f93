using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// Turns a message's HTML into a document the conversation view renders natively. This is not a browser.
/// The fixed subset that message HTML uses – paragraphs, headings, emphasis, lists and links – maps onto
/// the FlowDocument elements WPF already has. Anything unrecognised is simply dropped rather than interpreted.
///
/// What reaches this parser is markup from strangers, so it reads the few tags it knows and ignores the
/// rest. There is no script and no resource fetch, except for https pictures.
/// </summary>
public static partial class MessageDocument
{
    /// <param name="open">Follows a link to the browser. Kept out of here, and out of the conversation view.</param>
    public static FlowDocument Of(BroadcastMessage message, Action<string> open)
    {
        var document = new FlowDocument
        {
            // Breathing room around the text instead of type running to the window edges.
            PagePadding = new Thickness(36, 28, 36, 48),

            // Colours come from the application's palette rather than being hard-coded: message HTML often
            // declines to set colours at all.
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 14, Background = Palette.Brush("Canvas"), Foreground = Palette.Brush("Ink"),
            TextAlignment = TextAlignment.Left
        };

        document.Blocks.Add(new Paragraph(new Run(message.Title))
        {
            FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4)
        });
        document.Blocks.Add(new Paragraph(new Run(
            LocalCalendar.Current.WallClock(message.PublishedAt).ToString("D", System.Globalization.CultureInfo.CurrentCulture)))
        {
            FontSize = 12, Foreground = Palette.Brush("Tertiary"), Margin = new Thickness(0, 0, 0, 22)
        });

        // Added after the title and date so the message body always follows them.
        new Builder(document, open).Add(message.Html);

        return document;
    }

    // A partial regex over whatever an HTML editor produced, feeding a reader rather than a browser:
    // nothing in here decides what is safe to run, it only decides what the reader shows.
    [GeneratedRegex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|<!--.*?-->", RegexOptions.Singleline)]
    private static partial Regex Tag();

    /// <summary>
    /// Only quoted values are read; an unquoted attribute is not matched, so its Value is null.
    /// </summary>
    [GeneratedRegex(@"(href|src|alt)\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase)]
    private static partial Regex Attribute();

    /// <summary>
    /// Whole elements whose content is source rather than copy: laid out as inline text they would show up
    /// as raw code scattered through the document.
    /// </summary>
    private static readonly HashSet<string> Dropped =
        new(["script", "style", "head", "title"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Maps what the message HTML actually uses onto FlowDocument elements.</summary>
    private sealed class Builder(FlowDocument document, Action<string> open)
    {
        /// <summary>
        /// Nesting state for the current position. Lists and spans are stacks so that closing tags
        /// return to the enclosing level.
        /// </summary>
        private readonly Stack<List> lists = new();
        private readonly Stack<Span> spans = new();
        private Paragraph? paragraph;
        private ListItem? item;
        /// <summary>
        /// Name of the dropped element being skipped, or null when content is shown.
        /// </summary>
        private string? dropping;

        public void Add(string html)
        {
            var position = 0;
            foreach (Match tag in Tag().Matches(html))
            {
                // Text between the previous tag and this one is written before the tag takes
                // effect.
                Text(html[position..tag.Index]);
                position = tag.Index + tag.Length;

                // Comments match without a tag name, so their contents never reach the document.
                if (!tag.Groups[2].Success)
                {
                    continue;
                }

                var name = tag.Groups[2].Value.ToLowerInvariant();
                if (tag.Groups[1].Value == "/")
                {
                    Close(name);
                }
                else
                {
                    Open(name, tag.Groups[3].Value);
                }
            }

            Text(html[position..]);
        }

        private void Open(string name, string attributes)
        {
            // While inside a dropped element every tag is ignored, including a nested dropped one.
            if (dropping != null)
            {
                return;
            }

            if (Dropped.Contains(name))
            {
                // Only the same closing name ends the skip: inside a script, a closing style tag
                // changes nothing.
                dropping = name;
                return;
            }

            switch (name)
            {
                case "h1" or "h2" or "h3" or "h4":
                    // Sizes 20, 17 and 15 for h1, h2, and h3 or h4. Only h2 gets the wider top
                    // margin of 24.
                    Start(new Paragraph { FontSize = name == "h1" ? 20 : name == "h2" ? 17 : 15,
                        FontWeight = FontWeights.Bold, Margin = new Thickness(0, name == "h2" ? 24 : 20, 0, 8) });
                    break;

                case "div" or "p":
                    Start(NewParagraph());
                    break;

                case "ul" or "ol":
                {
                    // Text after a list must not join the paragraph that preceded it.
                    paragraph = null;
                    var list = new List { MarkerStyle = name == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness(0, 0, 0, 12) };
                    // Inside a list item, the new list nests under that item.
                    if (item != null)
                    {
                        item.Blocks.Add(list);
                    }
                    else
                    {
                        document.Blocks.Add(list);
                    }
                    lists.Push(list);
                    break;
                }

                // A list item outside any open list is ignored.
                case "li" when lists.Count > 0:
                    item = new ListItem();
                    lists.Peek().ListItems.Add(item);
                    paragraph = new Paragraph { Margin = new Thickness(0, 3, 0, 3) };
                    item.Blocks.Add(paragraph);
                    break;

                case "strong" or "b":
                    Push(new Bold());
                    break;

                case "em" or "i":
                    Push(new Italic());
                    break;

                case "a":
                {
                    var link = new Hyperlink { Foreground = Palette.Brush("Accent") };
                    var address = Value(attributes, "href");
                    // Only http, https and mailto links get a click action. Other links still show
                    // their text but do nothing.
                    if (address != null && IsAllowed(address))
                    {
                        link.Click += (_, _) => open(address);
                    }
                    Push(link);
                    break;
                }

                case "br":
                    Inlines().Add(new LineBreak());
                    break;

                // An image without a quoted src is skipped.
                case "img" when Value(attributes, "src") is { } source:
                    Image(source);
                    break;
            }
        }

        private void Close(string name)
        {
            if (dropping != null)
            {
                if (dropping == name)
                {
                    dropping = null;
                }
                return;
            }

            switch (name)
            {
                // Ending a block also discards unclosed emphasis, so it cannot spill into the next
                // block.
                case "h1" or "h2" or "h3" or "h4" or "div" or "p":
                    paragraph = null;
                    spans.Clear();
                    break;

                // A stray closing list tag with no open list is ignored.
                // Closing a nested list returns to the item that holds it.
                case "ul" or "ol" when lists.Count > 0:
                    item = lists.Pop().Parent as ListItem;
                    paragraph = null;
                    break;

                case "li":
                    item = null;
                    paragraph = null;
                    spans.Clear();
                    break;

                // Pops the innermost open span whatever its kind, so mismatched closing tags close
                // whatever is on top.
                case "strong" or "b" or "em" or "i" or "a" when spans.Count > 0:
                    spans.Pop();
                    break;
            }
        }

        private void Text(string raw)
        {
            if (dropping != null || raw.Length == 0)
            {
                return;
            }

            // HTML collapses the whitespace that layout writes around tags into single spaces.
            var text = Regex.Replace(WebUtility.HtmlDecode(raw), @"\s+", " ");
            // Whitespace-only text is skipped between blocks and at a paragraph's start. Inside a
            // paragraph with content it stays as one space between words.
            if (text.Trim().Length == 0 && (paragraph == null || paragraph.Inlines.Count == 0))
            {
                return;
            }

            Inlines().Add(new Run(text));
        }

        private InlineCollection Inlines()
        {
            if (spans.Count > 0)
            {
                return spans.Peek().Inlines;
            }

            if (paragraph == null)
            {
                // Loose text outside any block gets a paragraph of its own when it first appears.
                Start(NewParagraph());
            }

            return paragraph!.Inlines;
        }

        private void Push(Span span)
        {
            // The span joins its parent before it is pushed, so nested emphasis and links nest in
            // the document too.
            Inlines().Add(span);
            spans.Push(span);
        }

        private void Start(Paragraph started)
        {
            // Open spans belong to the previous paragraph, so they are forgotten here.
            spans.Clear();
            paragraph = started;
            if (item != null)
            {
                item.Blocks.Add(started);
            }
            else
            {
                document.Blocks.Add(started);
            }
        }

        private static Paragraph NewParagraph() =>
            new() { Margin = new Thickness(0, 0, 0, 12), LineHeight = 22 };

        private void Image(string source)
        {
            // Relative, file and data sources all fail this check.
            if (!Uri.TryCreate(source, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps)
            {
                // Only https pictures are shown; file:// or data: sources are ignored.
                return;
            }

            try
            {
                var picture = new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(address),
                    MaxWidth = 620, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left
                };
                // The picture is a block of its own at document level.
                document.Blocks.Add(new BlockUIContainer(picture) { Margin = new Thickness(0, 4, 0, 12) });
                // Following text outside any span starts a new paragraph below the picture.
                paragraph = null;
            }
            catch (Exception error) when (error is NotSupportedException or IOException or UriFormatException)
            {
                // An unreadable or unreachable image is left out.
            }
        }

        /// <summary>
        /// The first matching attribute wins. Group 3 holds a double-quoted value and group 4 a
        /// single-quoted one.
        /// </summary>
        private static string? Value(string attributes, string name)
        {
            foreach (Match match in Attribute().Matches(attributes))
            {
                if (string.Equals(match.Groups[1].Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    return WebUtility.HtmlDecode(match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value);
                }
            }
            return null;
        }

        private static bool IsAllowed(string address) =>
            Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" or "mailto";
    }
}
