using PelvoDor.Core;

namespace PelvoDor.App;

// Signing in to the AI service.

/// <summary>The sign-in form's own state: the email, the invitation code, and whether the terms
/// are accepted.</summary>
public sealed class SignInForm : Observable
{
    /// <summary>The settings key the last email a code was sent to is kept under.</summary>
    public const string LastEmailKey = "lanvovexLastEmail";

    private readonly ISettingsStore settings;
    private string email;
    private bool acceptedTerms;
    private bool acceptedReferralTerms;
    private string inviteCode = "";

    /// <summary>Starts the form with the address a code was last sent to.</summary>
    public SignInForm(ISettingsStore settings)
    {
        this.settings = settings;
        // A store with no saved address gives an empty field rather than null.
        email = settings.GetString(LastEmailKey) ?? "";
    }

    /// <summary>The email entered for the code.</summary>
    public string Email
    {
        get => email;
        // Null becomes empty so Trim and Split in EmailLooksValid never see null. The validity
        // notice fires only on an actual change.
        set { if (Set(ref email, value ?? "")) { Changed(nameof(EmailLooksValid)); } }
    }

    /// <summary>Whether the service's terms have been accepted; a code is not sent without it.</summary>
    public bool AcceptedTerms { get => acceptedTerms; set { Set(ref acceptedTerms, value); } }

    /// <summary>The invitation code entered with the email, if any.</summary>
    public string InviteCode
    {
        get => inviteCode;
        set { if (Set(ref inviteCode, value ?? "")) { Changed(nameof(HasInviteCode)); } }
    }

    /// <summary>Whether the referral terms have been accepted.</summary>
    public bool AcceptedReferralTerms { get => acceptedReferralTerms; set { Set(ref acceptedReferralTerms, value); } }

    /// <summary>Whether an invitation code has been entered.</summary>
    public bool HasInviteCode => InviteCode.Trim().Length > 0;

    /// <summary>Whether the email field's content could be an address at all.</summary>
    public bool EmailLooksValid
    {
        get
        {
            var parts = Email.Trim().Split('@', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2 && parts[1].Contains('.') && !parts[1].EndsWith('.');
        }
    }

    /// <summary>Sends a sign-in code to the entered email address, once it looks valid and the
    /// terms are accepted.</summary>
    public void Send(LanvovexAccount account)
    {
        // Sending silently does nothing unless both conditions hold; callers get no result.
        if (!EmailLooksValid || !AcceptedTerms)
        {
            return;
        }
        // The address is saved before the request starts, so the form opens with it next time.
        settings.Set(LastEmailKey, Email);
        account.RegisterAsync(Email, InviteCode);
    }
}
