/*
 * Passes a picked language to the OnboardingFlow in DataContext, if there is one.
 */
using System.Windows.Controls;

namespace PelvoDor.App;

public partial class LanguageStep : UserControl
{
    public LanguageStep()
    {
        InitializeComponent();
        Choices.Chosen += code => (DataContext as OnboardingFlow)?.ChooseLanguage(code);
    }
}
