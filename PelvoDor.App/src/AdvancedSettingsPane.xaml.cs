/*
 * Advanced settings pane; it calls SettingsStyles.Use before InitializeComponent.
 */
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class AdvancedSettingsPane : UserControl
{
    public AdvancedSettingsPane()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
    }
}
