namespace PelvoDor.App;

using System.ComponentModel;
using System.Collections.Generic;
using Core;

/// Backing model for the first-run walkthrough: language, welcome, disclosure, permissions, and AI setup.
public sealed class OnboardingFlow : Observable, IDisposable
{
    /// Settings key for "don't show this again".
    public const string DoneKey = "onboardingDone";

    /// Asked for once at the next start, by the menu item that plays the walkthrough again.
    public const string OnceMoreKey = "showIntroOnNextStart";
    public const int StepCount = 6;

    private const string LanguageChosenKey = "onboardingLanguageChosen";
    private const int AISetupStepIndex = 4;

    private readonly ISettingsStore settings;
    private readonly AppLanguageSettings language;
    private readonly Core.LibraryStore library;
    private readonly LanvovexAccount account;
    private readonly Action relaunch;
    private readonly Action refreshLater;
    private readonly Action showOfferLater;
    private int step;
    private bool signsInNow;
    private AIChoice aiChoice;
    private bool autoRecord = true;
    private bool openAtLogin = true;

    public RecorderModel Recorder { get; }
    public Permissions Permissions { get; }
    public AccountViewModel Account { get; }
    public IReadOnlyList<LanguageChoice> Languages { get; }

    /// Where the next AI service comes from.
    public ServiceDraft TranscriptionService { get; } = new(AIPurpose.Transcription);

    /// Summaries usually run on the same server as transcripts. The user can point them elsewhere.
    public ServiceDraft SummaryService { get; } = new(AIPurpose.Summary);

    /// Runs when the person is done.
    public Action Finish { get; set; } = () => { };

    public OnboardingFlow(AppServices services, Action relaunch, System.Windows.Threading.Dispatcher dispatcher)
    {
        this.settings = services.Settings;
        this.language = services.Language;
        this.library = services.Library;
        this.account = services.Account;
        this.relaunch = relaunch;
        Recorder = services.Recorder;
        Permissions = services.Permissions;
        Account = new AccountViewModel(services.Account, services.Settings, services.Shell, dispatcher);
        Languages = [.. AppLanguage.ByNativeName.Select(code => new LanguageChoice(
            code, AppLanguage.NativeName(code), code == language.InUse))];

        TranscriptionService.PropertyChanged += (_, _) => DraftsChanged();
        SummaryService.PropertyChanged += (_, _) => DraftsChanged();
        Recorder.PropertyChanged += RecorderChanged;
        Permissions.PropertyChanged += PermissionsChanged;
        // Library and account changes are posted to the dispatcher, so bindings update on the UI
        // thread whichever thread raised the event.
        refreshLater = () => dispatcher.BeginInvoke(() => Changed(nameof(ConnectionStatus)));
        library.Changed += refreshLater;
        showOfferLater = () => dispatcher.BeginInvoke(() => ChangedAll([nameof(OffersTrial), nameof(AccountOffer)]));
        account.Changed += showOfferLater;

        // Coming back from the language restart picks up at the welcome screen rather than asking twice.
        if (settings.GetBool(LanguageChosenKey))
        {
            // The flag is used up here, so ResumesAfterLanguageChoice must be read before this
            // object is built. Afterwards it reports false.
            settings.Remove(LanguageChosenKey);
            step = 1;
        }
    }

    /// True when the last step was the restart for a language, so the walkthrough picks up where it left off.
    public static bool ResumesAfterLanguageChoice(ISettingsStore settings) => settings.GetBool(LanguageChosenKey);

    /// True until the walkthrough has been finished once.
    public static bool IsDue(ISettingsStore settings)
    {
        var asked = settings.GetBool(OnceMoreKey);
        // Reading the request also clears it, so only the first IsDue call after the menu item
        // sees it. The environment variable forces the walkthrough whenever it is set, whatever
        // its value.
        if (asked) settings.Remove(OnceMoreKey);
        return asked || ResumesAfterLanguageChoice(settings)
            || Environment.GetEnvironmentVariable("DSREC_ONBOARDING") is not null
            || !settings.GetBool(DoneKey);
    }

    public int Step
    {
        get => step;
        set
        {
            // Clamping keeps Step within 0..5, so Back on the first screen and Advance past the
            // last cannot leave the range. Set reports no change then, so nothing is raised and
            // the trial offer is not loaded again.
            if (!Set(ref step, Math.Clamp(value, 0, StepCount - 1))) return;
            // The free-credit offer is checked when the person reaches the screen that asks for keys.
            if (step == AISetupStepIndex) account.LoadTrialOfferAsync();
            // Nearly every display property depends on Step, so one notification with an empty
            // name stands for all of them.
            Changed("");
        }
    }

    public AIChoice AIChoice { get => aiChoice; set { if (Set(ref aiChoice, value)) ChangedAll([nameof(PrimaryLabel)]); } }
    public bool AutoRecord { get => autoRecord; set => Set(ref autoRecord, value); }
    public bool OpenAtLogin { get => openAtLogin; set => Set(ref openAtLogin, value); }

    /// <summary>
    /// The language screen, step 0, has no footer.
    /// </summary>
    public bool ShowsFooter => Step > 0;
    public bool PrimaryIsDefault => Step != AISetupStepIndex;
    public IReadOnlyList<StepDot> StepDots =>
        [.. Enumerable.Range(0, StepCount).Select(index => new StepDot(index <= Step, index == Step))];

    public string ClockText =>
        DateTime.Now.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture) + " "
        + DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    public bool ShowsDuration => Step == 1;
    /// <summary>
    /// Shown one-based, so step 0 reads "Step 1 of 6".
    /// </summary>
    public string StepLabel => L.T("Step {0} of {1}", Step + 1, StepCount);

    /// <summary>
    /// Arms are tried in order. The welcome screen is step 1, the AI screen reads "Skip" only when
    /// Skip is chosen, and the last screen is step 5.
    /// </summary>
    public string PrimaryLabel => Step switch
    {
        1 => L.T("Get Started"),
        AISetupStepIndex when AIChoice == AIChoice.Skip => L.T("Skip for Now"),
        StepCount - 1 => L.T("Open PelvoDor"),
        _ => L.T("Continue"),
    };
    public bool ShowsArrow => Step == 1;

    /// <summary>
    /// Empty except on the permissions screen, step 3, once the required permissions are granted.
    /// </summary>
    public string PermissionsHint =>
        Step != 3 || !Permissions.RequiredGranted ? ""
        : Recorder.AudioTest is AudioTest.Done done && done.Me && done.Them
            ? L.T("All set")
            : L.T("Test recording to be sure");

    // The wording of the offer differs for the person who has already been seen and the one who has not.
    public string AccountLabel => AIService.Lanvovex.Label();
    public bool OffersTrial => account.OffersTrial;
    public string AccountOffer => OffersTrial
        ? L.T("Free: transcripts and summaries for up to 3 hours of calls a day, in 100 languages. Try your first 3 calls without signing up.")
        : L.T("Free daily credit. Sign in with your email, no password.");

    // The facts behind the free offer, shown as the reason the person is being asked.
    public string TrialLead => TrialOffer.Lead;
    public string TrialPrivacy => TrialOffer.Privacy;

    /// The decision the whole AI screen turns on. Defaults to trying first rather than signing in.
    public bool SignsInNow { get => signsInNow; set { if (value) ChooseSigningIn(true); } }
    public bool TriesFirst { get => !signsInNow; set { if (value) ChooseSigningIn(false); } }

    /// <summary>
    /// Each radio button only acts on true. The false written when its partner is checked is
    /// ignored, and an unchanged choice raises nothing.
    /// </summary>
    private void ChooseSigningIn(bool now)
    {
        if (signsInNow == now) return;
        signsInNow = now;
        ChangedAll([nameof(SignsInNow), nameof(TriesFirst)]);
    }
    public string OwnLabel => AIService.Own.Label();
    /// <summary>
    /// Both drafts share one preset that names its own server, so one key serves both.
    /// </summary>
    public bool SummaryUsesTranscriptionKey =>
        SummaryService.Preset == TranscriptionService.Preset && SummaryService.Preset.Server is not null;
    public bool CanTestConnection => TranscriptionService.IsComplete && SummaryService.IsComplete;
    public string ConnectionStatus
    {
        get
        {
            var transcription = library.ConnectionStatus;
            var summary = library.SummaryConnectionStatus;
            return transcription is null && summary is null
                ? L.T("Other server takes any OpenAI-compatible API. Models and language can be changed later in Settings.")
                : L.T("Transcription: {0}  Summaries: {1}", transcription ?? "…", summary ?? "…");
        }
    }

    public void Back() => Step--;

    /// Continue on any screen but the last, which finishes the walkthrough.
    public void Advance()
    {
        // The last screen finishes instead of advancing.
        if (Step == StepCount - 1)
        {
            Finish();
            return;
        }
        Step++;
    }

    /// Choose a language. A change of language means restarting so that strings loaded before this decision are rebuilt; onboarding picks up again at the welcome screen.
    public void ChooseLanguage(string code)
    {
        LanguageOffer.MarkMade(settings);
        // Keeping the language in use needs no restart. The offer is still marked as made in both
        // cases.
        if (code == language.InUse) { Step = 1; return; }
        language.Apply(code);
        // The flag is written before relaunch so the next process finds it and starts at the
        // welcome screen, step 1.
        settings.Set(LanguageChosenKey, true);
        relaunch();
    }

    /// Pre-fill the choice from what is already saved, so re-running onboarding does not lose it.
    public void KeepCurrentSettings()
    {
        // Any saved service other than Account or Own pre-selects Skip.
        AIChoice = library.AI.Service switch
        {
            AIService.Lanvovex => AIChoice.Account,
            AIService.Own => AIChoice.Own,
            _ => AIChoice.Skip,
        };
        Keep(library.AI.Transcription, TranscriptionService);
        Keep(library.AI.Summary, SummaryService);
        AutoRecord = Recorder.AutoRecord;
        OpenAtLogin = Recorder.LaunchAtLogin;
    }

    // --- Microphone rows --------------------------------------------------

    public string MeStatus => Recorder.AudioTest switch
    {
        AudioTest.Running => L.T("Listening…"),
        AudioTest.Failed failure => failure.Message,
        AudioTest.Done done => done.Me ? L.T("Heard you") : L.T("No sound, check your microphone"),
        _ => L.T("Say something"),
    };

    public string ThemStatus => Recorder.AudioTest switch
    {
        AudioTest.Running => L.T("Listening…"),
        AudioTest.Failed failure => failure.Message,
        AudioTest.Done done => done.Them ? L.T("Heard system audio") : L.T("No sound, check your speakers"),
        _ => L.T("Plays a short chime"),
    };

    /// True once the microphone has been heard, false once the test ran with silence, null before it has run.
    public bool? MeHeard => Heard(done => done.Me);
    public bool? ThemHeard => Heard(done => done.Them);

    public string TestLabel => Recorder.IsTesting ? L.T("Testing…") : L.T("Test");
    public string TestNote => Recorder.AudioTest is AudioTest.Done done && done.Me && done.Them
        ? L.T("Both sides work") : L.T("5 seconds, nothing saved");
    public bool CanTest => !Recorder.IsTesting && !Recorder.IsRecording && !Recorder.IsBusy;

    // --- Permission rows ---------------------------------------------------

    public string MicrophoneDetail => Permissions.Microphone
        ? L.T("Records your side of the conversation.")
        : L.T("Turn on Microphone access and “Let desktop apps access your microphone” in Windows Settings › Privacy & security › Microphone.");

    public string SystemAudioDetail => Recorder.RecordsWholeSystem
        ? L.T("This PC can't record one app at a time, so calls are recorded with all the sound the PC plays.")
        : L.T("Records the other side from the calling app.");

    public void TestConnection()
    {
        // The checks read the library's saved settings, so the drafts are written as the own
        // service first. Apply later overwrites the service if the person picks something else.
        OnboardingSetup.ApplyOwnService(this, library);
        library.CheckConnectionAsync();
        // The two checks run separately. ConnectionStatus shows "…" for whichever has not reported
        // yet.
        library.CheckSummaryConnectionAsync();
    }

    public void Dispose()
    {
        Recorder.PropertyChanged -= RecorderChanged;
        Permissions.PropertyChanged -= PermissionsChanged;
        library.Changed -= refreshLater;
        account.Changed -= showOfferLater;
        Account.Dispose();
    }

    private static void Keep(IAIServiceSettings saved, ServiceDraft draft)
    {
        var savedPreset = saved.ServicePreset(draft.Purpose);
        // Typed server text is kept only for a preset without its own server. A preset with a
        // fixed server leaves the draft's server empty.
        draft.Fill(savedPreset, savedPreset.Server is null ? saved.Server : "", saved.ApiKey);
    }

    /// <summary>
    /// A failed test counts as not heard, so the row shows the failure rather than waiting. Null
    /// means no result yet.
    /// </summary>
    private bool? Heard(Func<AudioTest.Done, bool> side) => Recorder.AudioTest is AudioTest.Done done ? side(done) : Recorder.AudioTest is AudioTest.Failed ? false : null;

    void DraftsChanged() => ChangedAll([nameof(SummaryUsesTranscriptionKey), nameof(CanTestConnection)]);
    void RecorderChanged(object? sender, PropertyChangedEventArgs change)
    {
        // Only these recorder properties feed the microphone and permission rows. Other recorder
        // changes are ignored.
        if (change.PropertyName is nameof(RecorderModel.AudioTest)
            or nameof(RecorderModel.IsRecording) or nameof(RecorderModel.IsBusy) or nameof(RecorderModel.RecordsWholeSystem))
        {
            ChangedAll([nameof(MeStatus), nameof(ThemStatus), nameof(MeHeard), nameof(ThemHeard),
                nameof(TestLabel), nameof(TestNote), nameof(CanTest), nameof(PermissionsHint), nameof(SystemAudioDetail)]);
        }
    }

    void PermissionsChanged(object? sender, PropertyChangedEventArgs change) =>
        ChangedAll([nameof(PermissionsHint), nameof(MicrophoneDetail)]);
}

public sealed record LanguageChoice(string Code, string Name, bool IsCurrent);

/// One dot in the row showing which step the person is on.
public sealed record StepDot(bool IsReached, bool IsCurrent);

/// Writing the walkthrough's answers down, as their own type so nothing in it calls a window.
public static class OnboardingSetup
{
    // An own service writes the fields the walkthrough collected (endpoint, key) onto the server named in them.
    public static void ApplyOwnService(OnboardingFlow flow, Core.LibraryStore library)
    {
        library.AI.Service = AIService.Own;
        var transcription = flow.TranscriptionService;
        var summary = flow.SummaryService;
        // Each purpose keeps its own pick, so a summary model chosen here survives switching the account to this server later.
        library.Choose(transcription.Preset, AIPurpose.Transcription);
        library.Choose(summary.Preset, AIPurpose.Summary);
        // A custom server is written only when the preset has none and the trimmed text is not
        // empty. Empty text leaves the previous server in place.
        if (transcription.Preset.Server is null && transcription.TrimmedServer.Length > 0)
            library.AI.Transcription = library.AI.Transcription with { Server = transcription.TrimmedServer };
        if (summary.Preset.Server is null && summary.TrimmedServer.Length > 0)
            library.AI.Summary = library.AI.Summary with { Server = summary.TrimmedServer };
        // The key is always overwritten, even with an empty draft key.
        library.AI.Transcription = library.AI.Transcription with { ApiKey = transcription.ApiKey };
        library.AI.Summary = library.AI.Summary with
        {
            ApiKey = flow.SummaryUsesTranscriptionKey ? transcription.ApiKey : summary.ApiKey,
        };
    }

    public static void Apply(OnboardingFlow flow, RecorderModel model, ISettingsStore settings)
    {
        var library = model.Library;
        switch (flow.AIChoice)
        {
            case AIChoice.Account:
                library.AI.Service = AIService.Lanvovex;
                break;
            case AIChoice.Own:
                ApplyOwnService(flow, library);
                break;
            default:
                library.AI.Service = AIService.Off;
                break;
        }
        model.AutoRecord = flow.AutoRecord;
        model.LaunchAtLogin = flow.OpenAtLogin;
        // Done is written last, after the AI and recorder preferences have been applied.
        settings.Set(OnboardingFlow.DoneKey, true);
    }
}
