using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

/// A masked field for a secret the user keeps, with its one word of instruction
/// drawn inside it.
public partial class KeyBox : UserControl
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(KeyBox), new FrameworkPropertyMetadata(
            "", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (box, _) => ((KeyBox)box).Show()));

    /// What the field says while it is empty.
    public static readonly DependencyProperty PromptProperty = DependencyProperty.Register(
        nameof(Prompt), typeof(string), typeof(KeyBox), new PropertyMetadata(
            "", (box, _) => ((KeyBox)box).Show()));

    public KeyBox()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
        Show();
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string Prompt
    {
        get => (string)GetValue(PromptProperty);
        set => SetValue(PromptProperty, value);
    }

    /// The binding's end: the key arrived from outside, as when the settings
    /// load, so the field has to be shown rather than carry forward what the
    /// user last typed into somewhere else.
    void Show()
    {
        // Property callbacks can arrive before InitializeComponent has built the inner field. The
        // constructor calls Show again afterward.
        if (Box == null) return;
        // A binding can push null, which is treated as empty.
        var password = Password ?? "";
        // Assigning Box.Password raises PasswordChanged again. Comparing first keeps an equal
        // value from being written back.
        if (Box.Password != password) Box.Password = password;
        PromptText.Text = Prompt;
        PromptText.Visibility = Box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// The field's end: what the user types goes into the property through
    /// SetCurrentValue, so a binding on it stays in place.
    void Typed(object sender, RoutedEventArgs e)
    {
        // When Show has just set the same text, the values match and nothing is written back.
        if (Box.Password != (Password ?? "")) SetCurrentValue(PasswordProperty, Box.Password);
        PromptText.Visibility = Box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
