using System.Windows.Threading;
using PelvoDor.Core;

namespace PelvoDor.App;

// The prompt offering the free transcription trial, or signing in once it has ended.

/// <summary>The trial prompt: the pitch, the language chooser and the sign-in page.</summary>
public sealed class TrialPromptViewModel : Observable, IDisposable
{
    private readonly LibraryViewModel owner;
    private readonly LibraryStore library;
    private readonly LanvovexAccount account;
    private readonly ISettingsStore settings;
    private readonly ILinkOpener links;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Loaded on first use and then kept for the prompt's lifetime.
    /// </summary>
    private IReadOnlyList<Languages.Choice>? allLanguages;
    private long? recordingID;
    private TrialPromptPage page;
    private bool isOpen;
    private bool isStarting;
    private string? notice;
    private bool wasSignedIn;
    /// <summary>
    /// Starts true and is set back to true by every Appear; only a refusal from the service turns
    /// it off.
    /// </summary>
    private bool canStart = true;

    /// <summary>Creates the prompt and listens to the account and the AI settings.</summary>
    public TrialPromptViewModel(LibraryViewModel owner, ISettingsStore settings,
        ILinkOpener links, Dispatcher dispatcher)
    {
        this.owner = owner;
        this.settings = settings;
        this.links = links;
        this.dispatcher = dispatcher;
        library = owner.Library;
        account = library.Account;
        Account = new AccountViewModel(account, settings, links, dispatcher);
        // The baseline for Show: carrying on happens only when the account goes from signed out to
        // signed in.
        wasSignedIn = account.IsSignedIn;
        account.Changed += ShowLater;
        library.AI.Changed += ShowLater;
    }

    /// <summary>The account's sign-in and balance.</summary>
    public AccountViewModel Account { get; }

    /// <summary>The part of it being shown.</summary>
    public TrialPromptPage Page => page;

    /// <summary>Whether the prompt is showing.</summary>
    public bool IsOpen => isOpen;

    /// <summary>Whether the pitch is showing.</summary>
    public bool ShowsPitch => page == TrialPromptPage.Pitch;
    /// <summary>Whether the language chooser is showing.</summary>
    public bool ShowsLanguages => page == TrialPromptPage.Languages;

    /// <summary>Whether the sign-in page is showing.</summary>
    public bool ShowsSignIn => page == TrialPromptPage.SignIn;

    /// <summary>Whether the device's 3 free calls are used already.</summary>
    public bool HasEnded => account.TrialHasEnded;

    /// <summary>Whether the calls are what the prompt is offering.</summary>
    public bool OffersTheCalls => !HasEnded && canStart;
    /// <summary>Whether signing in is what the prompt asks for instead of the calls.</summary>
    public bool AsksToSignIn => !OffersTheCalls;

    /// <summary>The pitch's heading, which depends on whether the trial has ended.</summary>
    public string Title => HasEnded
        ? PelvoDor.Core.L.T("Your 3 free calls are used")
        : PelvoDor.Core.L.T("Get your calls transcribed, free");

    /// <summary>The pitch's words, which depend on whether the trial has ended.</summary>
    public string Lead => HasEnded
        ? PelvoDor.Core.L.T("Keep going, still free: sign in with your email for up to 3 hours of transcripts a day.")
        : TrialOffer.Lead;

    /// <summary>The privacy note shown with the offer.</summary>
    public string Privacy => TrialOffer.Privacy;

    /// <summary>Whether the calls are offered while the funded service is already chosen.</summary>
    public bool SwitchesService => OffersTheCalls && library.AI.Service == AIService.Lanvovex;

    /// <summary>What a refusal or failure wants the user to know.</summary>
    public string? Notice => notice;
    /// <summary>Whether there is a notice to show.</summary>
    public bool HasNotice => notice != null;

    /// <summary>What the calls button says, which depends on whether a recording was looked at.</summary>
    public string StartLabel => recordingID != default
        ? PelvoDor.Core.L.T("Transcribe This Call")
        : PelvoDor.Core.L.T("Try 3 Calls Free");

    /// <summary>Whether the trial is being started.</summary>
    public bool IsStarting => isStarting;
    /// <summary>Whether nothing is being started.</summary>
    public bool IsIdle => !isStarting;

    /// <summary>Whether the calls button is the default button.</summary>
    public bool StartIsDefault => isOpen && ShowsPitch && OffersTheCalls;

    /// <summary>Whether the sign-in button is the default button.</summary>
    public bool SignInIsDefault => isOpen && ShowsPitch && AsksToSignIn;

    /// <summary>The terms note with its links.</summary>
    public string TermsNotice => PelvoDor.Core.L.T("By continuing you accept the [Terms of Service]({0}) and the [Privacy Policy]({1}).",
        account.TermsURL.AbsoluteUri, account.PrivacyURL.AbsoluteUri);

    /// <summary>Every transcription language the service supports.</summary>
    public IReadOnlyList<Languages.Choice> AllLanguages => allLanguages ??= Languages.All();

    /// <summary>Opens a link the way the account's own links are opened.</summary>
    public void OpenLink(string link) => links.Open(link);

    /// <summary>Shows the prompt for a recording; a signed-in account dismisses it instead.</summary>
    public void Appear(TrialPrompt prompt)
    {
        recordingID = prompt.RecordingID;
        page = TrialPromptPage.Pitch;
        isStarting = false;
        canStart = true;
        notice = null;
        isOpen = true;
        wasSignedIn = account.IsSignedIn;
        // An empty name announces that every property changed. The state is reset before the
        // signed-in check, so a dismissed prompt holds no stale notice or page.
        Changed("");
        // An account already signed in has nothing to start, so the prompt closes at once and asks
        // for no focus.
        if (wasSignedIn)
        {
            Dismiss();
            return;
        }
        FocusWanted?.Invoke();
    }

    /// <summary>Hides the prompt without taking anything in.</summary>
    public void Disappear()
    {
        // Unlike Leave, this records no dismissal and leaves library.TrialPrompt set.
        isOpen = false;
        ChangedAll(nameof(IsOpen), nameof(StartIsDefault), nameof(SignInIsDefault));
    }

    /// <summary>Opens the language chooser from the pitch.</summary>
    public void ShowLanguages() => Show(TrialPromptPage.Languages);

    /// <summary>Opens the sign-in page from the pitch, for an ended trial.</summary>
    public void ShowSignIn() => Show(TrialPromptPage.SignIn);

    /// <summary>Goes back to the pitch.</summary>
    public void Back() => Show(TrialPromptPage.Pitch);

    /// <summary>What Escape and the close box do on either page.</summary>
    public void Cancel()
    {
        // On the language or sign-in page, Escape returns to the pitch rather than closing.
        if (!ShowsPitch)
        {
            Back();
            return;
        }
        // While a start is pending, Escape on the pitch is ignored so the result still has a
        // prompt to land on.
        if (!isStarting)
        {
            Leave();
        }
    }

    /// <summary>Starts the free trial and, once it started, carries on with the recording that was
    /// looked at; a refusal or failure is shown on the pitch.</summary>
    public async void Start()
    {
        // Guards against a second click while the first request is pending.
        if (isStarting || !OffersTheCalls)
        {
            return;
        }
        isStarting = true;
        notice = null;
        Changed("");
        var started = await account.StartTrialAsync();
        // Cleared before CarryOn. On success, CarryOn ends in Leave, so no further update is
        // raised here.
        isStarting = false;
        switch (started)
        {
            case TrialStart.Started _:
                await CarryOn();
                return;
            case TrialStart.Refused refused:
                // A refusal is shown here and the calls are no longer offered.
                notice = refused.Message;
                canStart = false;
                break;
            case TrialStart.Failed failed:
                // A failure is shown here; the calls stay offered.
                notice = failed.Message;
                break;
        }
        Changed("");
        FocusWanted?.Invoke();
    }

    /// <summary>Closes the prompt and records that it was dismissed.</summary>
    public void Leave()
    {
        // Passes HasEnded so the dismissal is recorded for the trial's current state.
        TrialOffer.MarkDismissed(HasEnded, settings);
        Dismiss();
    }

    /// <summary>Stops listening to the account and the AI settings.</summary>
    public void Dispose()
    {
        // Must match the subscriptions made in the constructor, or the account keeps this prompt
        // alive.
        account.Changed -= ShowLater;
        library.AI.Changed -= ShowLater;
        Account.Dispose();
    }

    /// <summary>Raised when the prompt wants keyboard focus.</summary>
    public event Action? FocusWanted;

    private void Show(TrialPromptPage shown)
    {
        page = shown;
        Changed("");
        FocusWanted?.Invoke();
    }

    private async Task CarryOn()
    {
        // Models are fetched only when the cache is empty; otherwise the cached list is used.
        if (account.Models.Count == 0)
        {
            // Load the models once if none are cached.
            await account.RefreshAsync();
        }
        // The library is switched before the recording is transcribed or summarised below.
        library.UseLanvovex();
        // If no id was given or the recording no longer exists, the prompt still closes below.
        if (recordingID is long id && library.Recording(id) is { } recording)
        {
            owner.Focus(id);
            // An untranscribed call is transcribed. A transcribed one without a long summary is
            // summarised. Otherwise it is only focused.
            if (recording.TranscriptStatus != TranscriptStatus.Done)
            {
                owner.Transcribe(recording, true);
            }
            else if (recording.SummaryLong == null)
            {
                owner.Summarize(recording);
            }
        }
        Leave();
    }

    private void Dismiss() => library.TrialPrompt = null;

    private void ShowLater()
    {
        // Changed may fire off the UI thread, so the update is posted to the dispatcher.
        dispatcher.BeginInvoke(Show);
    }

    private void Show()
    {
        // Signing in while the prompt is up carries on with the calls.
        bool signedIn = account.IsSignedIn;
        // Carry on only when the prompt is open and the sign-in happened since the last check.
        bool carry = isOpen && signedIn && !wasSignedIn;
        // Updated on every event, so later account or AI changes do not carry on again.
        wasSignedIn = signedIn;
        if (carry)
        {
            // The task is discarded; CarryOn finishes on its own and closes the prompt.
            _ = CarryOn();
        }
        else
        {
            Changed("");
        }
    }
}
