using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

/// The status of the app's permissions, with a way to fix what is missing.
public partial class PermissionStatus : UserControl
{
    private readonly Permissions permissions;
    private Window? host;

    public PermissionStatus(Permissions permissions)
    {
        this.permissions = permissions;
        DataContext = permissions;
        InitializeComponent();

        // The hosting window is known only once the control is loaded. Unloading passes null,
        // which detaches from the old window.
        Loaded += (_, _) => Watch(Window.GetWindow(this));
        Unloaded += (_, _) => Watch(null);
    }

    // Asks again whenever the hosting window is activated rather than polling in the background.
    private void Watch(Window? window)
    {
        // Detaching from the previous host first prevents a second subscription when the control
        // is reloaded into another window.
        if (host is not null) host.Activated -= Refresh;
        host = window;
        if (host is not null) host.Activated += Refresh;
        // Also refreshes straight away rather than waiting for the next activation.
        permissions.Refresh();
    }

    private void Refresh(object? sender, EventArgs e) => permissions.Refresh();

    private void Fix(object sender, RoutedEventArgs e) => permissions.FixMissing();
}
