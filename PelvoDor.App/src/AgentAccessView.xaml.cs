using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PelvoDor.App;

/// <summary>Setup for outside agents: the command to copy, and the activity to clear.</summary>
public partial class AgentAccessView : UserControl
{
    private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.5);
    private readonly DispatcherTimer copied = new() { Interval = CopiedFor };

    public AgentConnection Connection { get; } = new();

    public AgentAccessView()
    {
        // One-shot: the first tick stops the timer and clears the flag 1.5 s after a copy.
        copied.Tick += (_, _) => { copied.Stop(); Connection.Copied = false; };
        InitializeComponent();
    }

    private void Copy(object sender, RoutedEventArgs e)
    {
        // Another process may be holding the clipboard; then nothing is copied.
        try { Clipboard.SetText(Connection.Command); }
        catch (System.Runtime.InteropServices.ExternalException) { return; }
        Connection.Copied = true;
        // Restarting means repeated copies keep the flag until 1.5 s after the last one.
        copied.Stop();
        copied.Start();
    }

    /// <summary>
    /// Does nothing unless the DataContext is an AgentAccess.
    /// </summary>
    private void ClearActivity(object sender, RoutedEventArgs e)
    {
        (DataContext as AgentAccess)?.ClearActivity();
    }
}
