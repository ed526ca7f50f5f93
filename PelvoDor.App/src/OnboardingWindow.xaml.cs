using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

/// <summary>
/// The guided welcome walkthrough, in its own window.
/// </summary>
public partial class OnboardingWindow : Window
{
    private readonly OnboardingFlow flow;

    public OnboardingWindow(OnboardingFlow flow)
    {
        this.flow = flow;
        SettingsStyles.Use(this);
        // These are added before InitializeComponent, so the markup finds the styles and colours
        // when it loads.
        WalkthroughColors.Apply(Resources);
        DataContext = flow;
        InitializeComponent();
        TextDirection.Apply(this);

        // Never larger than the work area.
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;

        // Paired with StopWatching in OnClosed.
        flow.Permissions.StartWatching();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // The appearance may have changed while the window was in the background.
        WalkthroughColors.Apply(Resources);
        // Permissions may have changed in system settings while another window was active.
        flow.Permissions.Refresh();
    }

    protected override void OnClosed(EventArgs e)
    {
        flow.Permissions.StopWatching();
        base.OnClosed(e);
    }

    private void Back(object sender, RoutedEventArgs e) => flow.Back();

    private void Advance(object sender, RoutedEventArgs e) => flow.Advance();
}
