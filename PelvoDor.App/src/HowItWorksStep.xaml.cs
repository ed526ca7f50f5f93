/*
 * A user control whose code only loads its XAML-declared content, adding no behaviour.
 */
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class HowItWorksStep : UserControl
{
    public HowItWorksStep() => InitializeComponent();
}
