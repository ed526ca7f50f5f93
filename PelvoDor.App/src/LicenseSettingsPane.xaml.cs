/*
 * Pane listing licensed packages. A View click passes the clicked row's LicensedPackage to the
 * pane's LicenseSettingsViewModel, and does nothing when either DataContext has another type.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class LicenseSettingsPane : UserControl
{
    public LicenseSettingsPane()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
    }

    void ViewLicense(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseSettingsViewModel model && ((FrameworkElement)sender).DataContext is LicensedPackage package)
            model.View(package);
    }
}
