namespace PelvoDor.Core;

/// <summary>
/// The raw-value string and label of each <see cref="AIService"/>.
/// </summary>
public static class AIServiceExtensions
{
    /// <summary>
    /// Any value outside the named cases is stored as off.
    /// </summary>
    public static string RawValue(this AIService service) => service switch
    {
        AIService.Lanvovex => "lanvovex",
        AIService.Own => "own",
        _ => "off"
    };

    /// <summary>The service a raw value names, or <c>null</c> for an unrecognised one.</summary>
    public static AIService? FromRawValue(string? rawValue) => rawValue switch
    {
        "lanvovex" => AIService.Lanvovex,
        "own" => AIService.Own,
        "off" => AIService.Off,
        _ => null
    };

    /// <summary>The service's name as Settings shows it.</summary>
    public static string Label(this AIService service) => service switch
    {
        AIService.Lanvovex => L.T("Lanvovex FREE"),
        AIService.Own => L.T("Local & Cloud API"),
        _ => L.T("Off")
    };

    /// <summary>Every service, in the order Settings lists them.</summary>
    public static IReadOnlyList<AIService> AllCases { get; } = [AIService.Lanvovex, AIService.Own, AIService.Off];
}

/// <summary>
/// The AI setup: which service is in use and what transcribing and summarising are configured
/// to do, and whether each new recording is processed as its capture ends.
/// </summary>
public sealed class AISettings
{
    /// <summary>The preference the chosen service is stored under.</summary>
    public const string ServiceKey = "aiService";
    /// <summary>The preference whether each new recording is transcribed is stored under.</summary>
    public const string AutoTranscribeKey = "autoTranscribe";
    /// <summary>The preference whether each new recording is summarised and titled is stored under.</summary>
    public const string AutoSummarizeKey = "autoSummarize";
    /// <summary>The preference each transcription's provider is stored under.</summary>
    public const string TranscriptionProviderKey = "transcriptionProvider";
    /// <summary>The preference the transcription preset is stored under.</summary>
    public const string TranscriptionPresetKey = "transcriptionPreset";
    /// <summary>The preference a cloud transcription's call reaches, as its Base URL.</summary>
    public const string TranscriptionServerKey = "transcriptionServer";
    /// <summary>The preference the transcription model is stored under.</summary>
    public const string TranscriptionModelKey = "transcriptionModel";
    /// <summary>The preference each transcription's language is stored under.</summary>
    public const string TranscriptionLanguageKey = "transcriptionLanguage";
    /// <summary>The preference each summary's provider is stored under.</summary>
    public const string SummaryProviderKey = "summaryProvider";
    /// <summary>The preference the summary preset is stored under.</summary>
    public const string SummaryPresetKey = "summaryPreset";
    /// <summary>The preference a cloud summary's call reaches, as its Base URL.</summary>
    public const string SummaryServerKey = "summaryServer";
    /// <summary>The preference the summary model is stored under.</summary>
    public const string SummaryModelKey = "summaryModel";
    /// <summary>Whether the stored server addresses are API roots.</summary>
    public const string ServerAddressesMigratedKey = "serverAddressesAreAPIRoots";

    readonly ISettingsStore settings;
    readonly ISecretStore secrets;
    /// <summary>
    /// Guards every field below and the store writes made with them, so each setter's update is
    /// seen whole.
    /// </summary>
    readonly Lock gate = new();

    public AISettings(ISettingsStore settings, ISecretStore secrets)
    {
        this.settings = settings;
        this.secrets = secrets;
        // A missing or unrecognised stored service means Lanvovex.
        service = AIServiceExtensions.FromRawValue(settings.GetString(ServiceKey)) ?? AIService.Lanvovex;
        // Transcription loads first and runs the address migration. The call inside
        // LoadSummarySettings then finds the flag set and returns.
        transcription = LoadTranscriptionSettings();
        // On unless stored off; the same holds for autoSummarize.
        autoTranscribe = settings.GetOptionalBool(AutoTranscribeKey) ?? true;
        summary = LoadSummarySettings();
        autoSummarize = settings.GetOptionalBool(AutoSummarizeKey) ?? true;
    }

    /// <summary>
    /// Raised after the gate is released, and on every set, even when the value is unchanged.
    /// </summary>
    public event Action? Changed;

    AIService service;

    public AIService Service
    {
        get => Locked(() => service);
        set
        {
            lock (gate)
            {
                service = value;
                settings.Set(ServiceKey, value.RawValue());
                // May rewrite both providers, so it runs under the same lock as the service
                // change.
                ApplyService();
            }
            Changed?.Invoke();
        }
    }

    TranscriptionSettings transcription;

    /// <summary>What transcribing is configured to do.</summary>
    public TranscriptionSettings Transcription
    {
        get => Locked(() => transcription);
        set
        {
            lock (gate)
            {
                SetTranscription(value);
            }
            Changed?.Invoke();
        }
    }

    SummarySettings summary;

    /// <summary>What summarising and titling are configured to do.</summary>
    public SummarySettings Summary
    {
        get => Locked(() => summary);
        set
        {
            lock (gate)
            {
                SetSummary(value);
            }
            Changed?.Invoke();
        }
    }

    bool autoTranscribe;

    /// <summary>Whether each new recording is transcribed as its own capture ends.</summary>
    public bool AutoTranscribe
    {
        get => Locked(() => autoTranscribe);
        set
        {
            lock (gate)
            {
                autoTranscribe = value;
                settings.Set(AutoTranscribeKey, value);
            }
            Changed?.Invoke();
        }
    }

    bool autoSummarize;

    /// <summary>Whether each new recording is summarised and titled as its own capture ends.</summary>
    public bool AutoSummarize
    {
        get => Locked(() => autoSummarize);
        set
        {
            lock (gate)
            {
                autoSummarize = value;
                settings.Set(AutoSummarizeKey, value);
            }
            Changed?.Invoke();
        }
    }

    /// <summary>Whether each new recording is both transcribed and summarised as its capture ends; setting it sets both.</summary>
    public bool AutoProcess { get => AutoTranscribe && AutoSummarize; set { AutoTranscribe = value; AutoSummarize = value; } }

    /// <summary>
    /// Chooses <paramref name="preset"/> for <paramref name="purpose"/>, taking its stored API key
    /// where the preset brings none. <c>false</c> where that preset is already chosen.
    /// </summary>
    public bool Choose(AIPreset preset, AIPurpose purpose)
    {
        lock (gate)
        {
            if (purpose is AIPurpose.Transcription)
            {
                // Choosing the current preset again changes nothing and raises no event.
                if (transcription.Preset == preset.Id)
                {
                    return false;
                }
                TranscriptionSettings current = transcription.Using(preset, summary);
                // A preset that brings a key keeps it. Otherwise the key stored for that preset is
                // used, which may be empty.
                SetTranscription(current.ApiKey.Length is 0 ? current with { ApiKey = StoredKey("transcription", preset.Id) } : current);
            }
            else
            {
                if (summary.Preset == preset.Id)
                {
                    return false;
                }
                SummarySettings current = summary.Using(preset, transcription);
                SetSummary(current.ApiKey.Length is 0 ? current with { ApiKey = StoredKey("summary", preset.Id) } : current);
            }
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Points transcription and summary at the provider <see cref="service"/> uses; Off leaves them as they are.</summary>
    void ApplyService()
    {
        if (service is AIService.Off)
        {
            return;
        }
        // Own maps to Custom.
        AIProvider provider = service is AIService.Lanvovex ? AIProvider.Lanvovex : AIProvider.Custom;
        if (transcription.Provider != provider)
        {
            SetTranscription(transcription with { Provider = provider });
        }
        if (summary.Provider != provider)
        {
            SetSummary(summary with { Provider = provider });
        }
    }

    void SetTranscription(TranscriptionSettings value)
    {
        // Compared before the field is replaced. It decides whether the secret store is written at
        // all.
        bool keyChanged = value.ApiKey != transcription.ApiKey;
        transcription = value;
        settings.Set(TranscriptionProviderKey, value.Provider.RawValue());
        settings.Set(TranscriptionPresetKey, value.Preset);
        settings.Set(TranscriptionServerKey, value.Server);
        settings.Set(TranscriptionModelKey, value.Model);
        settings.Set(TranscriptionLanguageKey, value.Language);
        // The secret store is written only when the key changes, not on every settings write.
        if (!keyChanged)
        {
            return;
        }
        secrets.SetOrDelete(KeyAccount("transcription", value.Preset), value.ApiKey);
        // transcription already holds the new key here, so the nested SetSummary finds the keys
        // equal in its own check and does not call back.
        if (summary.SharesService(value) && summary.ApiKey != value.ApiKey)
        {
            SetSummary(summary with { ApiKey = value.ApiKey });
        }
    }

    void SetSummary(SummarySettings value)
    {
        bool keyChanged = value.ApiKey != summary.ApiKey;
        summary = value;
        settings.Set(SummaryProviderKey, value.Provider.RawValue());
        settings.Set(SummaryPresetKey, value.Preset);
        settings.Set(SummaryServerKey, value.Server);
        settings.Set(SummaryModelKey, value.Model);
        if (!keyChanged)
        {
            return;
        }
        secrets.SetOrDelete(KeyAccount("summary", value.Preset), value.ApiKey);
        // summary already holds the new key here, so the nested SetTranscription stops at its own
        // check.
        if (transcription.SharesService(value) && transcription.ApiKey != value.ApiKey)
        {
            SetTranscription(transcription with { ApiKey = value.ApiKey });
        }
    }

    /// <summary>The secret-store account the API key for a preset used for a purpose is kept under.</summary>
    public static string KeyAccount(string purpose, string preset) => $"{purpose}-api-key.{preset}";

    /// <summary>The key for <paramref name="preset"/> to <paramref name="purpose"/> with - its own entry, or the single key per purpose an earlier build kept, moved to its own entry. <c>""</c> where none is stored.</summary>
    string StoredKey(string purpose, string preset)
    {
        string account = KeyAccount(purpose, preset);
        if (secrets.Get(account) is { } own)
        {
            return own;
        }
        // The older single key per purpose goes to the first preset that asks for it. Later
        // presets find none and get "".
        if (secrets.Get($"{purpose}-api-key") is not { } shared)
        {
            return "";
        }
        // Copied before the delete, so a failed delete leaves the key in both places rather than
        // in neither.
        secrets.SetOrDelete(account, shared);
        secrets.Delete($"{purpose}-api-key");
        return shared;
    }

    /// <summary>
    /// Rewrites the stored server addresses to their API roots, once.
    /// </summary>
    void MigrateServerAddresses()
    {
        if (settings.GetBool(ServerAddressesMigratedKey))
        {
            return;
        }
        string?[] fields = [TranscriptionServerKey, SummaryServerKey];
        foreach (string field in fields)
        {
            if (settings.GetString(field) is { } address)
            {
                settings.Set(field, ServerAddress.ApiRoot(address));
            }
        }
        // Set only after both rewrites, so a throw from ApiRoot leaves the migration to run again.
        settings.Set(ServerAddressesMigratedKey, true);
    }

    /// <summary>
    /// A missing or unrecognised provider means Lanvovex.
    /// </summary>
    AIProvider Provider(string key) => AIProviderExtensions.FromRawValue(settings.GetString(key)) ?? AIProvider.Lanvovex;

    /// <summary>After <see cref="MigrateServerAddresses"/>.</summary>
    SummarySettings LoadSummarySettings()
    {
        MigrateServerAddresses();
        SummarySettings defaults = new();
        string server = settings.GetString(SummaryServerKey) ?? defaults.Server;
        // Without a stored preset, the one matching the stored address is taken.
        string preset = settings.GetString(SummaryPresetKey) ?? AIPreset.Matching(server, AIPurpose.Summary).Id;
        return defaults with
        {
            Provider = Provider(SummaryProviderKey),
            // The address of the chosen preset where it still names one, else the stored one.
            Server = AIPreset.Named(preset)?.Server ?? server,
            Preset = preset,
            ApiKey = StoredKey("summary", preset),
            Model = settings.GetString(SummaryModelKey) ?? defaults.Model
        };
    }

    /// <summary>After <see cref="MigrateServerAddresses"/>.</summary>
    TranscriptionSettings LoadTranscriptionSettings()
    {
        MigrateServerAddresses();
        TranscriptionSettings defaults = new();
        string server = settings.GetString(TranscriptionServerKey) ?? defaults.Server;
        string preset = settings.GetString(TranscriptionPresetKey) ?? AIPreset.Matching(server, AIPurpose.Transcription).Id;
        return defaults with
        {
            Provider = Provider(TranscriptionProviderKey),
            Server = AIPreset.Named(preset)?.Server ?? server,
            Preset = preset,
            ApiKey = StoredKey("transcription", preset),
            Model = settings.GetString(TranscriptionModelKey) ?? defaults.Model,
            Language = settings.GetString(TranscriptionLanguageKey) ?? ""
        };
    }

    T Locked<T>(Func<T> get)
    {
        lock (gate)
        {
            return get();
        }
    }
}
