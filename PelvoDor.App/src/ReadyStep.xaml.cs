/*
 * An onboarding step view with no behaviour beyond loading its markup.
 */
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class ReadyStep : UserControl
{
    public ReadyStep()
    {
        InitializeComponent();
    }
}
