/*
 * Lists the app's languages in native-name order, marking the one in use, and applies a different
 * choice before calling the supplied relaunch action. It listens to the recorder's PropertyChanged
 * and disables the choices while IsRecording is true. It stops listening when the window closes,
 * so the recorder's event no longer refers to the window.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PelvoDor.Core;

namespace PelvoDor.App;

/// Offers to switch the app's language. Choosing a new one applies it and relaunches the app;
/// while a recording is running the choices stay disabled.
public partial class LanguageOfferWindow : Window
{
    private readonly RecorderModel recorder;
    private readonly PelvoDor.Core.AppLanguageSettings language;
    private readonly Action relaunch;

    public LanguageOfferWindow(RecorderModel recorder, PelvoDor.Core.AppLanguageSettings language, Action relaunch)
    {
        this.recorder = recorder;
        this.language = language;
        this.relaunch = relaunch;
        InitializeComponent();
        TextDirection.Apply(this);
        // Each choice is flagged as current when its code equals the language in use.
        Choices.DataContext = AppLanguage.ByNativeName
            .Select(code => new LanguageChoice(code, AppLanguage.NativeName(code), code == language.InUse))
            .ToList();
        Choices.Chosen += Choose;
        Keep.Content = L.T("Keep {0}", AppLanguage.NativeName(language.InUse));
        recorder.PropertyChanged += RecorderChanged;
        // Sets the note and enabled state once here, because later updates come only from change
        // events.
        ShowNote();
    }

    protected override void OnClosed(EventArgs e)
    {
        recorder.PropertyChanged -= RecorderChanged;
        base.OnClosed(e);
    }

    private void RecorderChanged(object? sender, PropertyChangedEventArgs change)
    {
        // Changes to other recorder properties leave the note untouched.
        if (change.PropertyName == nameof(RecorderModel.IsRecording)) ShowNote();
    }

    private void ShowNote()
    {
        Note.Text = recorder.IsRecording
            ? L.T("You can switch when the recording ends.")
            : L.T("Choose a language for the app. You can change it later in Settings › General.");
        Choices.IsEnabled = !recorder.IsRecording;
        Choices.Opacity = recorder.IsRecording ? 0.5 : 1;
    }

    private void Choose(string code)
    {
        // Picking the language already in use closes the window without applying it or
        // relaunching.
        if (code == language.InUse) { Close(); return; }  // keep what they already have
        language.Apply(code);
        relaunch();
    }

    private void Dismiss(object sender, RoutedEventArgs e) => Close();
}
