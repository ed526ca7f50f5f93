/*
 * Code-behind for the AI settings pane that passes user gestures to the AISettingsViewModel held
 * in DataContext. Enter runs the account's Send command. The share button opens a share sheet with
 * the invite link. Own-service buttons reach the OwnServiceViewModel of the clicked block. Account
 * deletion runs only after an OK in a warning box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvoDor.Core;

namespace PelvoDor.App;

public partial class AISettingsPane
{
    public AISettingsPane()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
    }

    /// <summary>
    /// Hard cast: any handler using Model throws if DataContext is not an AISettingsViewModel.
    /// </summary>
    AISettingsViewModel Model => (AISettingsViewModel)DataContext;

    void SendOnEnter(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Model.Account.Send.Execute(null);
        // Marked handled so the same Enter press does not reach further handlers after the send.
        e.Handled = true;
    }

    void ShareInviteLink(object sender, RoutedEventArgs e)
    {
        // When the pane sits in no window, nothing opens.
        if (Window.GetWindow(this) is { } owner) ShareSheet.Show(owner, "PelvoDor", Model.Account.InviteLink);
    }

    // Each own-service block carries its OwnServiceViewModel as DataContext.
    void TestConnection(object sender, RoutedEventArgs e) =>
        (((FrameworkElement)sender).DataContext as OwnServiceViewModel)?.TestConnection();

    void CommitServer(object sender, RoutedEventArgs e) =>
        (((FrameworkElement)sender).DataContext as OwnServiceViewModel)?.CommitServer();

    void ConfirmDeletion(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        var result = MessageBox.Show(owner,
            L.T("This removes your email address and signs out every device. Recordings on this PC are not affected."),
            L.T("Delete your Lanvovex account?"),
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        // Cancel is the default button, so only an explicit OK deletes the account.
        if (result == MessageBoxResult.OK) Model.Account.DeleteAccount();
    }
}
