using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

/// <summary>The settings overlay: the menu of pages and the page chosen in it.</summary>
public partial class SettingsPage : UserControl
{
    private readonly SettingsViewModel model;

    public SettingsPage(AppServices services)
    {
        model = new SettingsViewModel(services, RecorderApplication.Relaunch, Dispatcher);
        DataContext = model;
        InitializeComponent();
        model.PropertyChanged += (_, change) => { if (change.PropertyName == nameof(SettingsViewModel.Tab)) ShowTab(); };
        // The overlay is hidden rather than closed, so being shown follows visibility.
        IsVisibleChanged += (_, _) => model.IsShown = IsVisible;
        ShowTab();
    }

    /// <summary>The page shown.</summary>
    public SettingsTab Tab
    {
        get => model.Tab;
        set => model.Tab = value;
    }

    /// <summary>Raised when the close button is pressed.</summary>
    public event EventHandler? Closed;

    private void ShowTab()
    {
        GeneralPane.Visibility = Shown(SettingsTab.General);
        AIPane.Visibility = Shown(SettingsTab.AI);
        AdvancedPane.Visibility = Shown(SettingsTab.Advanced);
        LicensePane.Visibility = Shown(SettingsTab.License);
    }

    private Visibility Shown(SettingsTab tab) => model.Tab == tab ? Visibility.Visible : Visibility.Collapsed;

    private void Close(object sender, RoutedEventArgs e) => Closed?.Invoke(this, EventArgs.Empty);
}
