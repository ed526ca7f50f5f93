/*
 * General settings pane; it calls SettingsStyles.Use before InitializeComponent.
 */
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class GeneralSettingsPane : UserControl
{
    public GeneralSettingsPane()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
    }
}
