using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// Email sign-in, with an optional invite code and the terms to accept.
///
/// The form is one control with two layouts: side by side, or with IsStacked
/// the invite code on a line of its own below the email address. ShowsHeading
/// shows the form's heading.
/// </summary>
public partial class EmailSignIn : System.Windows.Controls.UserControl
{
    /// <summary>Spacing between the fields, and the invite field's width when it
    /// sits beside the email address.</summary>
    const double Gap = 10, InviteWidth = 170;

    AccountViewModel? account;

    public EmailSignIn()
    {
        SettingsStyles.Use(this);
        InitializeComponent();
        // Applies the default layout once. The property callbacks fire only when a value changes,
        // and the defaults never do.
        PlaceFields();

        DataContextChanged += (_, _) => Attach();
        // Detaching on unload keeps the view model's event from holding this control alive. Loaded
        // attaches again if the control is shown again.
        Unloaded += (_, _) => Detach();
        Loaded += (_, _) => Attach();
    }

    public static readonly DependencyProperty ShowsHeadingProperty =
        DependencyProperty.Register(nameof(ShowsHeading), typeof(bool), typeof(EmailSignIn),
            new PropertyMetadata(false, (control, _) => ((EmailSignIn)control).PlaceFields()));

    public bool ShowsHeading
    {
        get => (bool)GetValue(ShowsHeadingProperty);
        set => SetValue(ShowsHeadingProperty, value);
    }

    public static readonly DependencyProperty IsStackedProperty =
        DependencyProperty.Register(nameof(IsStacked), typeof(bool), typeof(EmailSignIn),
            new PropertyMetadata(false, (control, _) => ((EmailSignIn)control).PlaceFields()));

    public bool IsStacked
    {
        get => (bool)GetValue(IsStackedProperty);
        set => SetValue(IsStackedProperty, value);
    }

    /// <summary>Puts the keyboard where it would be used next: the email address
    /// while signing in, and the resend button once a code is waiting.</summary>
    public bool FocusFirst()
    {
        if (account == null) return false;
        // Returns false when there is no account or it is neither signing in nor waiting, and
        // whenever Focus itself fails.
        return account.IsSigningIn ? Email.Focus()
            : account.IsWaiting && ResendButton.Focus();
    }

    void PlaceFields()
    {
        Heading.Visibility = ShowsHeading ? Visibility.Visible : Visibility.Collapsed;

        // Stacked: the email spans all three columns of row 0, and the invite code (columns 0–1)
        // and send button (column 2) share row 1. Side by side: all three sit in row 0, with the
        // invite code 170 wide.
        Grid.SetColumnSpan(EmailField, IsStacked ? 3 : 1);
        Grid.SetRow(InviteField, IsStacked ? 1 : 0);
        Grid.SetColumn(InviteField, IsStacked ? 0 : 1);
        Grid.SetColumnSpan(InviteField, IsStacked ? 2 : 1);
        // NaN lets the stacked invite field stretch across its columns.
        InviteField.Width = IsStacked ? double.NaN : InviteWidth;
        InviteField.Margin = IsStacked ? new Thickness(0, Gap, 0, 0) : new Thickness(Gap, 0, 0, 0);
        Grid.SetRow(SendButton, IsStacked ? 1 : 0);
        Grid.SetColumn(SendButton, 2);
        SendButton.Margin = IsStacked ? new Thickness(Gap, Gap, 0, 0) : new Thickness(Gap, 0, 0, 0);
    }

    void Attach()
    {
        // Attach always detaches first, so DataContextChanged and Loaded both firing never
        // subscribes twice.
        Detach();
        account = DataContext as AccountViewModel;
        if (account == null) return;
        account.PropertyChanged += AccountChanged;
        ShowTermsAcceptance();
    }

    void Detach()
    {
        if (account != null) account.PropertyChanged -= AccountChanged;
        account = null;
    }

    void AccountChanged(object? sender, PropertyChangedEventArgs change) => ShowTermsAcceptance();

    /// <summary>Shows the terms to accept, adding the referral terms while an
    /// invite code is entered. The text is rebuilt only when it changes.</summary>
    void ShowTermsAcceptance()
    {
        if (account == null) return;
        string markdown = account.HasInviteCode
            ? L.T("I accept the [Terms of Service]({0}) and the [Referral Program Terms]({1}).",
                account.TermsLink, account.ReferralTermsLink)
            : L.T("I accept the [Terms of Service]({0}).", account.TermsLink);
        // AccountChanged fires for every account property. Tag holds the last text shown, so the
        // inlines are rebuilt only when the wording or links change.
        if (markdown == (string?)TermsAcceptance.Tag) return;
        TermsAcceptance.Tag = markdown;
        LinkText.Show(TermsAcceptance, markdown, account.OpenLink);
        // The check box's accessible name is the plain form of the same text.
        System.Windows.Automation.AutomationProperties.SetName(Accept, LinkText.Plain(markdown));
    }

    /// <summary>Enter in either field sends.</summary>
    void SendOnEnter(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        account?.Send.Execute(null);
        // Marked handled so Enter goes no further once the send has run.
        e.Handled = true;
    }
}
