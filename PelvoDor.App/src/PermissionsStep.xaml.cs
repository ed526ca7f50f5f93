/*
 * An onboarding step whose buttons use the OnboardingFlow in DataContext. They open the microphone
 * settings or start the recorder's audio test, and do nothing when DataContext is not a flow.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class PermissionsStep : UserControl
{
    public PermissionsStep()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
    }

    private OnboardingFlow? Flow => DataContext as OnboardingFlow;

    private void OpenMicrophoneSettings(object sender, RoutedEventArgs e) => Flow?.Permissions.OpenSettings(Permissions.Kind.Microphone);

    // Hands off to the recorder's own audio test.
    private void RunTest(object sender, RoutedEventArgs e) => Flow?.Recorder.RunAudioTestAsync();
}
