/*
 * Loads the live recording view's layout from its XAML markup.
 */
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class LiveRecordingView : UserControl
{
    public LiveRecordingView() => InitializeComponent();
}
