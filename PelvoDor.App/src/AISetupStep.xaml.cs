using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

// Two addresses: one server for transcription and one for summaries. Either may be the same machine.
public partial class AISetupStep : UserControl
{
    public AISetupStep()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
    }

    private void TestConnection(object sender, RoutedEventArgs e)
    {
        // The button does nothing unless the DataContext is an OnboardingFlow.
        if (DataContext is OnboardingFlow flow)
        {
            flow.TestConnection();
        }
    }
}
