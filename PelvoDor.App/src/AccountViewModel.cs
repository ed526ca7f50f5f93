using PelvoDor.Core;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelvoDor.App;

/// <summary>
/// The account side of the popover: signing in, the balance, and the referral program. All the logic is Core's
/// (LanvovexAccount); this only turns its state into what is drawn and forwards what is asked for.
/// </summary>
public sealed class AccountViewModel : Observable, IDisposable
{
    private readonly LanvovexAccount account;
    private readonly ILinkOpener links;
    private readonly Dispatcher dispatcher;
    /// <summary>Whether the account was signed in when it was last shown; a fresh sign-in refreshes the referral.</summary>
    private bool wasSignedIn;

    public AccountViewModel(LanvovexAccount account, ISettingsStore settings, ILinkOpener links, Dispatcher dispatcher)
    {
        this.account = account;
        this.links = links;
        this.dispatcher = dispatcher;
        Form = new SignInForm(settings);
        // These four properties read the form rather than the account, so account.Changed never
        // refreshes them. They have to be re-raised whenever the form itself changes.
        Form.PropertyChanged += (_, _) => ChangedAll(nameof(CanSend), nameof(TermsAcceptance), nameof(HasInviteCode), nameof(CanGetInviteLink));
        // This is seeded from the current state, so an account that is already signed in when the
        // popover is built is not taken for a fresh sign-in.
        wasSignedIn = account.IsSignedIn;
        Send = new Command(() => Form.Send(account));
        // Resending only works while waiting for the link, and it goes to the same address as
        // before. In any other state the command does nothing.
        Resend = new Command(() => { if (account.State is AccountState.Waiting w) account.ResendAsync(w.Email); });
        Cancel = new Command(account.Cancel);
        Refresh = new Command(() => account.RefreshAsync());
        SignOut = new Command(() => account.SignOutAsync());
        AgreeToReferralTerms = new Command(() => account.AgreeToReferralTermsAsync());
        // This copies the link if there is one, falls back to the bare code, and copies an empty
        // string when there is no referral.
        CopyLink = new Command(() => Pasteboard.Copy(Referral?.Link?.AbsoluteUri ?? Referral?.Code ?? ""));
        OpenTerms = new Command(() => links.Open(account.TermsURL.AbsoluteUri));
        OpenPrivacy = new Command(() => links.Open(account.PrivacyURL.AbsoluteUri));
        OpenReferralTerms = new Command(() => links.Open((account.ReferralTermsURL ?? account.DefaultReferralTermsURL).AbsoluteUri));
        // The invitation's own terms come first, then the account's, then the default. This order
        // differs from OpenReferralTerms.
        OpenInviteTerms = new Command(() => links.Open(InviteTermsURL.AbsoluteUri));
        // Dispose removes this handler. Without it, the account keeps this view model alive and
        // keeps queuing Show calls.
        account.Changed += ShowLater;
    }

    public SignInForm Form { get; }

    public ICommand Send { get; }
    public ICommand Resend { get; }
    public ICommand Cancel { get; }
    public ICommand Refresh { get; }
    public ICommand SignOut { get; }
    public ICommand AgreeToReferralTerms { get; }
    public ICommand CopyLink { get; }
    public ICommand OpenTerms { get; }
    public ICommand OpenPrivacy { get; }
    public ICommand OpenReferralTerms { get; }
    public ICommand OpenInviteTerms { get; }

    // -- State, for the view to bind to -------------------------------------------------

    public bool IsSigningIn => account.State is AccountState.SignedOut or AccountState.Sending;
    public bool IsSending => account.State is AccountState.Sending;
    public bool IsWaiting => account.State is AccountState.Waiting;
    public bool IsSignedIn => account.State is AccountState.SignedIn;

    /// <summary>Who is signed in, or who the email is being sent to; empty otherwise.</summary>
    public string Address => account.State is AccountState.SignedIn signed ? signed.Email
        : account.State is AccountState.Waiting waiting ? waiting.Email : "";

    /// <summary>The first character of the address, for the avatar disc.</summary>
    public string Initial => Address.Length == 0 ? "" : StringInfo.GetNextTextElement(Address).ToUpper(CultureInfo.CurrentCulture);

    // -- Signing in -----------------------------------------------------------------------

    public string WaitingTitle => L.T("Check your inbox at {0}", Address);

    public string WaitingDetail => account.State is AccountState.Waiting waiting
        ? L.T("Open the link in the email and confirm your email address, on any device. The app signs in by itself. The link works until {0}.",
              DateText.ShortTime(waiting.Expires))
        : "";

    public string SignedInTitle => L.T("Signed in as {0}", Address);

    public string TermsAcceptance => Form.HasInviteCode
        ? L.T("I accept the Terms of Service and the Referral Program Terms")
        : L.T("I accept the Terms of Service");

    public bool HasInviteCode => Form.HasInviteCode;

    public string TermsLink => account.TermsURL.AbsoluteUri;
    public string ReferralTermsLink => (account.ReferralTermsURL ?? account.DefaultReferralTermsURL).AbsoluteUri;

    public void OpenLink(string link) => links.Open(link);
    /// <summary>
    /// Sending is excluded so a second request can't start while one is in flight.
    /// </summary>
    public bool CanSend => Form.EmailLooksValid && Form.AcceptedTerms && !IsSending;

    public string Message => account.Message;

    // -- Balance ---------------------------------------------------------------------------

    public bool HasBalance => account.Balance != null;
    public double Free => account.Balance?.Free ?? 0;
    public double DailyFree => account.Balance?.DailyFree ?? 0;
    /// <summary>
    /// The negated test also turns a NaN or a negative daily allowance into 0. For example, Free 3
    /// of DailyFree 5 gives 0.6, and 7 of 5 is clamped to 1.
    /// </summary>
    public double FreeFraction => !(DailyFree > 0) ? 0 : Math.Clamp(Free / DailyFree, 0, 1);

    /// <summary>"· renews at 13:47", or "" when the server hasn't said.</summary>
    public string Renews => account.Balance?.ResetsAt is { } resets ? L.T("· renews at {0}", DateText.ShortTime(resets)) : "";

    /// <summary>
    /// With no balance there are no rows. Otherwise each lot gives one row with its remaining
    /// amount and expiry date.
    /// </summary>
    public IReadOnlyList<ReferralLotRow> ReferralLots => (account.Balance?.ReferralLots ?? [])
        .Select(lot => new ReferralLotRow(lot.Remaining, L.T("· expires {0}", ShortDate(lot.ExpiresAt))))
        .ToList();

    /// <summary>There is a balance, but it can't be spent.</summary>
    public bool CreditIsUsedUp => account.Balance is { } balance && !balance.CanSpend;

    // -- Referral program ----------------------------------------------------------------------

    /// <summary>The terms are accepted and the code is there — the only state where there is a link to share.</summary>
    public bool HasInviteLink => Referral is { Agreed: true, Code: not null };

    public string InviteCode => Referral?.Code ?? "";
    public string InviteLink => Referral?.Link?.AbsoluteUri ?? "";
    public bool HasLinkToShare => InviteLink.Length > 0;
    /// <summary>
    /// This is true only when the friend list was loaded and is empty. A missing list counts as not
    /// known, not as no friends.
    /// </summary>
    public bool HasNoFriends => Referral?.Friends is { Count: 0 };

    public IReadOnlyList<ReferralFriendRow> Friends => (Referral?.Friends ?? [])
        .Select(friend => new ReferralFriendRow(
            friend.Masked,
            StatusText(friend.Status),
            friend.Status == "approved",
            friend.Status is "rejected" or "revoked"))
        .ToList();

    /// <summary>
    /// The referral's own reward wins, otherwise the account-wide figure is used.
    /// </summary>
    public double Reward => Referral?.Reward ?? account.ReferralReward;

    public string InviteRules => L.T("Credited after your friend's first transcription of a minute or more. Up to {0} friends a year.",
        Referral?.MaxPerYear ?? 0);

    public bool CanGetInviteLink => Form.AcceptedReferralTerms;

    /// <summary>
    /// A status not listed here is shown as the raw server string rather than being hidden.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "pending_activity" => L.T("Waiting for first transcription"),
        "approved" => L.T("Credit added"),
        "held" => L.T("Being reviewed"),
        "rejected" => L.T("Not eligible"),
        "expired" => L.T("Expired"),
        "revoked" => L.T("Credit removed"),
        _ => status,
    };

    // -- Commands ------------------------------------------------------------------------------------

    /// <summary>Re-reads the referral while signed in.</summary>
    public void RefreshReferral()
    {
        // While signed out there is no referral to fetch, so this does nothing.
        if (account.IsSignedIn)
            account.RefreshReferralAsync();
    }

    public void DeleteAccount() => account.DeleteAccountAsync();

    public void Dispose() => account.Changed -= ShowLater;

    // -- Internals -------------------------------------------------------------------------------------

    private AccountReferral? Referral => account.Referral;

    /// <summary>The referral program terms: the invitation's own, else the account's.</summary>
    private Uri InviteTermsURL => Referral?.TermsURL ?? account.ReferralTermsURL ?? account.DefaultReferralTermsURL;

    /// <summary>
    /// The date is converted to local wall-clock time first. The month name follows the current
    /// culture, for example "3 Mar 2025".
    /// </summary>
    private static string ShortDate(DateTimeOffset instant) => LocalCalendar.Current.WallClock(instant).ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>Account.Changed can come from the network thread; the view runs on the dispatcher.</summary>
    private void ShowLater() => dispatcher.BeginInvoke(Show);

    private void Show()
    {
        bool signedIn = account.IsSignedIn;
        // Only the step from signed out to signed in triggers a referral fetch. Later changes
        // while signed in do not.
        if (signedIn && !wasSignedIn) RefreshReferral();
        wasSignedIn = signedIn;
        // An empty property name tells WPF bindings that every property may have changed.
        Changed("");
    }
}
