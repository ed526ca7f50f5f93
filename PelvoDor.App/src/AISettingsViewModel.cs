namespace PelvoDor.App;

using PelvoDor.Core;
using System.Windows.Input;
using System.Windows.Threading;

/// <summary>The AI settings page: Lanvovex, your own services, or off.</summary>
public sealed class AISettingsViewModel : Observable
{
    readonly LibraryStore library;
    readonly ISettingsStore settings;
    IReadOnlyList<PopUpEntry> spokenLanguages;
    TrialStatus? trialStatus;

    /// <summary>The page.</summary>
    public AISettingsViewModel(
        LibraryStore library, ISettingsStore settings, AppLanguageSettings language,
        AppHttp http, AppVersion appVersion, ILinkOpener links, Dispatcher dispatcher)
    {
        this.library = library;
        this.settings = settings;
        Account = new AccountViewModel(library.Account, settings, links, dispatcher);
        Transcription = new OwnServiceViewModel(library, AIPurpose.Transcription, http, appVersion, dispatcher);
        Summary = new OwnServiceViewModel(library, AIPurpose.Summary, http, appVersion, dispatcher);

        var summaryLanguages = new List<PopUpEntry>();
        // "app" and "call" are machine names stored as the summary language. Every other entry is
        // a language code listed by native name.
        summaryLanguages.Add(PopUpEntry.Item(Core.SummaryLanguage.FollowsApp, L.T("App language ({0})",
            AppLanguage.NativeName(language.InUse))));
        summaryLanguages.Add(PopUpEntry.Item(Core.SummaryLanguage.MatchesCall, L.T("Same as the call")));
        summaryLanguages.Add(PopUpEntry.Separator);
        summaryLanguages.AddRange(AppLanguage.ByNativeName.Select(code =>
            PopUpEntry.Item(code, AppLanguage.NativeName(code))));
        SummaryLanguages = [.. summaryLanguages];

        // Built from the current transcription language, so the list includes the language already
        // chosen.
        spokenLanguages = SpokenLanguageChoices();

        // Captured now so the trial section is correct before any change event arrives.
        trialStatus = library.TrialStatus;
        // Offering the trial only sets the library's prompt; showing it is left to whatever
        // watches TrialPrompt.
        TryCallsFree = new Command(() => library.TrialPrompt = new TrialPrompt(null, false));

        // Each handler is posted to the dispatcher so bound properties change on the UI thread,
        // whichever thread raised the event.
        library.AI.Changed += () => dispatcher.BeginInvoke(Show);
        library.Account.Changed += () => dispatcher.BeginInvoke(() =>
        {
            // ShowsInvite depends on sign-in, so an account change must announce it.
            ChangedAll(nameof(ShowsInvite));
            ShowTrial();
        });
        library.Changed += () => dispatcher.BeginInvoke(ShowTrial);
    }

    /// <summary>The Lanvovex account block.</summary>
    public AccountViewModel Account { get; }

    /// <summary>Your own transcription service.</summary>
    public OwnServiceViewModel Transcription { get; }

    /// <summary>Your own summaries service.</summary>
    public OwnServiceViewModel Summary { get; }

    /// <summary>"Lanvovex".</summary>
    public string LanvovexLabel => AIService.Lanvovex.Label();

    /// <summary>"Your own".</summary>
    public string OwnLabel => AIService.Own.Label();

    /// <summary>"Don't use an AI".</summary>
    public string OffLabel => AIService.Off.Label();

    /// <summary>The service. Setting it reconnects; the sections only show what applies.</summary>
    public AIService Service
    {
        get => library.AI.Service;
        // Only a real change is written, since assigning the service reconnects.
        set { if (value != library.AI.Service) library.AI.Service = value; }
    }

    /// <summary>True when the service is Lanvovex.</summary>
    public bool IsLanvovex => Service == AIService.Lanvovex;

    /// <summary>True when the service is your own.</summary>
    public bool IsOwn => Service == AIService.Own;

    /// <summary>True when no AI is in use.</summary>
    public bool IsOff => Service == AIService.Off;

    /// <summary>True when an AI is in use.</summary>
    public bool IsOn => !IsOff;

    /// <summary>Shows the invitation under the selected tier, so it reads as belonging
    /// to how the call is transcribed rather than to the page.</summary>
    public bool ShowsInvite => IsLanvovex && library.Account.IsSignedIn;

    /// <summary>The command behind the offer's individual row.</summary>
    public ICommand TryCallsFree { get; }

    /// <summary>True while the result of the trial check is to be shown.</summary>
    public bool ShowsTrial => trialStatus is not null;

    /// <summary>The line the result of the trial check starts with.</summary>
    public string TrialTitle => trialStatus?.Title ?? "";

    /// <summary>The line the result of the trial check continues with.</summary>
    public string TrialDetail => trialStatus?.Detail ?? "";

    /// <summary>True for a result that starts the one allowance rather than restating it.</summary>
    public bool OffersTrial => trialStatus is { IsOffer: true };

    /// <summary>Whether a call starts transcription on its own.</summary>
    public bool AutoProcess
    {
        get => library.AI.AutoProcess;
        // Written only on change, like Service.
        set { if (value != library.AI.AutoProcess) library.AI.AutoProcess = value; }
    }

    /// <summary>The spoken languages to choose from.</summary>
    public IReadOnlyList<PopUpEntry> SpokenLanguages => spokenLanguages;

    /// <summary>The chosen spoken language.</summary>
    public string SpokenLanguage
    {
        get => library.AI.Transcription.Language;
        set
        {
            var current = library.AI.Transcription;
            // Null and unchanged values are ignored. The record is copied with only Language
            // replaced, so other transcription settings are kept.
            if (value is not null && value != current.Language) library.AI.Transcription = current with { Language = value };
        }
    }

    /// <summary>The summary languages to choose from.</summary>
    public IReadOnlyList<PopUpEntry> SummaryLanguages { get; }

    /// <summary>The summary language machine name. "call" means the language of the call
    /// itself.</summary>
    public string SummaryLanguage
    {
        // Read from the store on every access rather than cached here.
        get => Core.SummaryLanguage.Chosen(settings);
        set
        {
            if (value is null || value == Core.SummaryLanguage.Chosen(settings)) return;
            Core.SettingsStoreExtensions.Set(settings, Core.SummaryLanguage.Key, value);
            // Announced by hand, because nothing here observes the settings store.
            Changed(nameof(SummaryLanguage));
        }
    }

    IReadOnlyList<PopUpEntry> SpokenLanguageChoices() =>
        [.. Languages.Choices(library.AI.Transcription.Language)
            .Select(choice => PopUpEntry.Item(choice.Code, choice.Name))];

    void Show()
    {
        // Only takes place when the list changed: a rebuilt list has a new identity, and
        // rebuilding on every account refresh would lose the chosen language mid-choice.
        var choices = SpokenLanguageChoices();
        if (!spokenLanguages.SequenceEqual(choices)) spokenLanguages = choices;
        trialStatus = library.TrialStatus;
        // Any property on the page may depend on the AI settings, so all are refreshed together.
        Changed("");
    }

    void ShowTrial()
    {
        var current = library.TrialStatus;
        // Leaves the four trial properties unannounced when the status compares equal.
        if (current == trialStatus) return;
        trialStatus = current;
        ChangedAll(nameof(ShowsTrial), nameof(TrialTitle), nameof(TrialDetail), nameof(OffersTrial));
    }
}
