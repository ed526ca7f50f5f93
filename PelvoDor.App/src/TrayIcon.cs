using System.ComponentModel;
using System.Windows.Threading;
using PelvoDor.Core;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace PelvoDor.App;

/// <summary>The notification-area icon: shows whether a recording runs, opens the panel on a click,
/// offers open, messages and quit on its menu, and shows the app's notifications.</summary>
public sealed class TrayIcon : INotifier, IDisposable
{
    private readonly Forms.NotifyIcon icon;
    private readonly Forms.ContextMenuStrip menu = new();
    private readonly Forms.ToolStripItem messagesItem;
    private readonly Forms.ToolStripItem updateItem;
    private readonly Drawing.Icon idle;
    private readonly Drawing.Icon recording;
    private readonly RecorderModel recorder;
    private readonly MessageCenter messages;
    private readonly IUpdateController updates;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>What a click on the notification shown last does.</summary>
    private Action? opened;

    public TrayIcon(RecorderModel recorder, MessageCenter messages, IUpdateController updates,
        Action showPanel, Action openMain, Action openMessages, Action quit)
    {
        this.recorder = recorder;
        this.messages = messages;
        this.updates = updates;
        // Read at the small icon size the notification area draws, rather than scaled down from a large one.
        using (var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/AppIcon.ico")).Stream)
            idle = new Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);
        recording = WithDot(idle);
        menu.Items.Add(L.T("Open PelvoDor"), null, (_, _) => openMain());
        messagesItem = menu.Items.Add(L.T("Messages"), null, (_, _) => openMessages());
        updateItem = menu.Items.Add("", null, (_, _) => updates.InstallNow());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(L.T("Quit PelvoDor"), null, (_, _) => quit());
        icon = new Forms.NotifyIcon { Icon = idle, Text = "PelvoDor", ContextMenuStrip = menu };
        // The right button already opens the menu.
        icon.MouseClick += (_, click) => { if (click.Button == Forms.MouseButtons.Left) showPanel(); };
        // Cleared before it runs, since the action may show a notification of its own. The events don't
        // say which notification they are about, so an action lasts only as long as its notification.
        icon.BalloonTipClicked += (_, _) => { var run = opened; opened = null; run?.Invoke(); };
        icon.BalloonTipClosed += (_, _) => opened = null;
        recorder.PropertyChanged += RecorderChanged;
        messages.Changed += MessagesChanged;
        updates.PropertyChanged += UpdatesChanged;
        ShowState();
        ShowMenuState();
        // Shown last, so it never appears without its icon and menu.
        icon.Visible = true;
    }

    /// <summary>Shows a notification from the tray; a click on it runs <paramref name="opened"/>.</summary>
    public void Notify(string title, string body, Action? opened = null) => dispatcher.BeginInvoke(() =>
    {
        this.opened = opened;
        // ShowBalloonTip refuses an empty text, so the title stands in for a missing body.
        icon.ShowBalloonTip(8000, title, body.Length > 0 ? body : title, Forms.ToolTipIcon.None);
    });

    private void RecorderChanged(object? sender, PropertyChangedEventArgs change)
    {
        if (change.PropertyName is nameof(RecorderModel.IsRecording) or nameof(RecorderModel.Elapsed))
            dispatcher.BeginInvoke(ShowState);
    }

    private void MessagesChanged() => dispatcher.BeginInvoke(ShowMenuState);

    private void UpdatesChanged(object? sender, PropertyChangedEventArgs change) => dispatcher.BeginInvoke(ShowMenuState);

    private void ShowState()
    {
        icon.Icon = recorder.IsRecording ? recording : idle;
        icon.Text = recorder.IsRecording ? L.T("PelvoDor · Recording {0}", recorder.ElapsedText) : "PelvoDor";
    }

    private void ShowMenuState()
    {
        var unread = messages.UnreadCount;
        messagesItem.Text = unread > 0 ? L.T("Messages ({0})", unread) : L.T("Messages");
        updateItem.Visible = updates.Pending is not null;
        updateItem.Enabled = !updates.RestartWaitsForRecording;
        if (updates.Pending is { } pending)
            updateItem.Text = pending.IsReady ? L.T("Restart to Update") : L.T("Update to {0}…", pending.Version);
    }

    /// <summary>The app icon with a red dot in its corner, for while a recording runs.</summary>
    private static Drawing.Icon WithDot(Drawing.Icon plain)
    {
        using var bitmap = plain.ToBitmap();
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var size = bitmap.Width / 2;
            graphics.FillEllipse(Drawing.Brushes.Red, bitmap.Width - size, bitmap.Height - size, size, size);
        }

        // FromHandle doesn't own the handle, so it is never freed; made once per run, it stays one handle.
        return Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    public void Dispose()
    {
        recorder.PropertyChanged -= RecorderChanged;
        messages.Changed -= MessagesChanged;
        updates.PropertyChanged -= UpdatesChanged;
        // Hidden first, or Windows leaves the icon in the notification area until the pointer passes over it.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        idle.Dispose();
        recording.Dispose();
    }
}
