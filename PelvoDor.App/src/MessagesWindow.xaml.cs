using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// Two panes, as Messages on a Mac: the conversations a person has received on the left – unread bold,
/// newest first, each with a preview – and the opened one laid out in full on the right. A
/// broadcast is read once and then kept where it can be found again.
/// </summary>
public partial class MessagesWindow : Window
{
    private readonly MessageCenter center;
    private readonly ILinkOpener links;
    private string? shown;
    private bool refreshing;

    public MessagesWindow(MessageCenter center, ILinkOpener links)
    {
        this.center = center;
        this.links = links;
        InitializeComponent();
        TextDirection.Apply(this);
        // The center may fire from another thread; the refresh runs on the window's.
        center.Changed += () => Dispatcher.BeginInvoke(Refresh);
        Refresh();
    }

    /// <summary>Quitting the app really closes this window; closing it normally only hides it.</summary>
    public bool IsQuitting { get; set; }

    /// <summary>Opens the message behind a given id, or the most recent one when asked for none.</summary>
    public void Select(long? id)
    {
        // An explicit id wins. Otherwise the current selection stays, and only when there is none
        // is the first message in the center's list opened.
        center.Selected = id ?? center.Selected ?? center.Messages.FirstOrDefault()?.Id;
        Refresh();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!IsQuitting)
        {
            // Hidden rather than closed, so the window and its selection are still there when
            // reopened.
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void Refresh()
    {
        // Programmatic updates below re-enter SelectionChanged; this flag tells it apart from a person
        // choosing a row, which is what marks one read.
        refreshing = true;
        var read = center.Read;
        var rows = center.Messages.Select(message => new MessageRow(message, read.Contains(message.Id))).ToList();
        List.ItemsSource = rows;
        // Set while refreshing is true, so Choose ignores it.
        List.SelectedItem = rows.FirstOrDefault(row => row.Message.Id == center.Selected);
        refreshing = false;

        NoMessages.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var selected = rows.FirstOrDefault(row => row.Message.Id == center.Selected)?.Message;

        Hint.Text = rows.Count == 0 ? L.T("Messages from Lanvovex show up here.") : L.T("Select a message.");
        Hint.Visibility = selected == null ? Visibility.Visible : Visibility.Collapsed;
        Reader.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;

        if (selected == null)
        {
            shown = null;
            return;
        }

        // Rebuilt only when the opened message changes, not on every store refresh.
        var version = string.Create(CultureInfo.InvariantCulture, $"{selected.Id}-{selected.UpdatedAt.ToUnixTimeMilliseconds()}");
        if (version != shown)
        {
            shown = version;
            Reader.Document = MessageDocument.Of(selected, links.Open);
            // Opening through Select or a refresh also counts as reading it.
            center.MarkRead(selected.Id);
        }
    }

    private void Choose(object sender, SelectionChangedEventArgs e)
    {
        // Only a person's choice gets past this check. The following Refresh rebuilds the rows so
        // the unread marker and weight update.
        if (!refreshing && List.SelectedItem is MessageRow row)
        {
            center.Selected = row.Message.Id;
            center.MarkRead(row.Message.Id);
            Refresh();
        }
    }
}

/// <summary>One message as it appears in the list: its content, and whether the person has opened it yet.</summary>
public sealed record MessageRow(BroadcastMessage Message, bool IsRead)
{
    public string Title => Message.Title;

    public string Summary => Message.Summary;

    public string Date => LocalCalendar.Current.WallClock(Message.PublishedAt).ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>The unread marker shows until the message has been opened.</summary>
    public double UnreadOpacity => IsRead ? 0 : 1;

    public FontWeight Weight => IsRead ? FontWeights.Normal : FontWeights.SemiBold;
}
