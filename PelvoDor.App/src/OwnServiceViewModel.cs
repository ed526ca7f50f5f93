using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// One service's own model picker: the model choice, what to load for it, and whether the service is
/// currently offering what was chosen. Each service keeps its own model, so switching between them loses
/// nothing.
/// </summary>
public sealed class OwnServiceViewModel : Observable, IDisposable
{
    /// <summary>
    /// Each service keeps its own model picker. The constructor subscribes to library events, and
    /// Dispose removes those handlers again.
    /// </summary>
    private readonly LibraryStore library;
    private readonly AIPurpose purpose;
    private readonly AppHttp http;
    private readonly AppVersion appVersion;
    private readonly Dispatcher dispatcher;

    private readonly ModelCatalog catalog = new();

    /// <summary>The server address as last committed, which is what the list is loaded for.</summary>
    private string? committedServer;

    private IReadOnlyList<PopUpEntry> modelEntries = [];

    /// <summary>What the list was loaded for: the server, the key and the catalog's reload count.</summary>
    private string? listedFrom;

    private CancellationTokenSource? loading;
    private bool isActive;

    public OwnServiceViewModel(LibraryStore library, AIPurpose purpose, AppHttp http, AppVersion appVersion,
        Dispatcher dispatcher)
    {
        this.library = library;
        this.purpose = purpose;
        this.http = http;
        this.appVersion = appVersion;
        this.dispatcher = dispatcher;
        Services = ServicePicker.Entries([purpose]);
        // Start from the stored address so the first list is loaded for what is saved, before
        // anything is committed.
        committedServer = Settings.Server;
        modelEntries = OfferedModels();
        // The library changes are posted to the dispatcher, so Refresh runs on the UI thread
        // whichever thread raised them.
        library.AI.Changed += RefreshLater;
        library.Changed += RefreshLater;
        catalog.PropertyChanged += (_, _) => Refresh();
    }

    public string Header => purpose == AIPurpose.Transcription ? L.T("Transcription (speech-to-text)") : L.T("Summaries (LLM)");

    public IReadOnlyList<PopUpEntry> Services { get; }

    public string PresetId
    {
        get => Preset.Id;
        set
        {
            var preset = AIPreset.Named(value);
            // An unknown name, or the preset already in use, changes nothing and does not reload.
            if (preset == null || preset.Id == Preset.Id) return;
            library.Choose(preset, purpose);
            // Choosing a preset can bring a different address, so it is tidied and listed straight
            // away.
            CommitServer();
            Refresh();
        }
    }

    public bool HasFixedServer => Preset.Server != null;
    public string FixedServer => Preset.Server ?? "";

    public string Server
    {
        get => Settings.Server;
        set
        {
            // Each keystroke is stored here, but the list follows only on CommitServer. Null and
            // unchanged values are ignored.
            if (value != null && value != Settings.Server) Update(server: value);
        }
    }

    public string AddressPrompt => Preset.AddressPrompt(purpose);

    public string ServerHint => L.T("Include the version path the server documents, usually /v1, as in {0}. An address without a path gets /v1 added.", AddressPrompt);

    public string ApiKey
    {
        get => Settings.ApiKey;
        set
        {
            if (value != null && value != Settings.ApiKey) Update(apiKey: value);
        }
    }

    public string KeyPrompt => Preset.KeyPrompt;

    public string ModelLabel => purpose == AIPurpose.Transcription ? L.T("ASR model") : L.T("LLM model");

    public string ModelHint => catalog.Hint;

    /// <summary>A free text field instead of the dropdown: the service did not say what it can do.</summary>
    public bool IsUnlisted => catalog.Current == ModelCatalog.State.Unlisted;

    public string ModelPrompt => Preset.SuggestedModel(purpose) ?? L.T("Model name");

    /// <summary>
    /// What the model dropdown may choose. The service's own list if it has one; otherwise what was chosen
    /// plus the service's suggestion, which is all there is to offer.
    /// </summary>
    public IReadOnlyList<PopUpEntry> ModelEntries => modelEntries;

    public string Model
    {
        get => Settings.Model;
        set
        {
            if (value != null && value != Settings.Model) Update(model: value);
        }
    }

    public string Status => (purpose == AIPurpose.Transcription ? library.ConnectionStatus : library.SummaryConnectionStatus) ?? "";

    /// <summary>
    /// Whether this page is the one on screen. The page stays loaded behind the others, so this is what
    /// decides whether it spends a request on fetching the service's models.
    /// </summary>
    public bool IsActive
    {
        get => isActive;
        set
        {
            if (isActive == value) return;
            isActive = value;
            if (value) LoadModelsIfChanged();
            else
            {
                // The cancelled load may never finish. Forgetting what was listed makes the next
                // activation ask again.
                loading?.Cancel();
                // Only the request in flight is dropped, not the list itself.
                listedFrom = null;
            }
        }
    }

    private IAIServiceSettings Settings => purpose == AIPurpose.Transcription ? library.AI.Transcription : library.AI.Summary;

    private AIPreset Preset => Settings.ServicePreset(purpose);

    /// <summary>
    /// The server the list is loaded for: the stored address for a service with a fixed address, otherwise
    /// the one last committed.
    /// </summary>
    private string ListedServer => Preset.Server != null ? Settings.Server : committedServer ?? Settings.Server;

    /// <summary>
    /// Null means keep the current value, while an empty string is stored as given. The whole
    /// settings value is rebuilt with `with` and assigned back.
    /// </summary>
    private void Update(string? server = null, string? apiKey = null, string? model = null)
    {
        if (purpose == AIPurpose.Transcription)
        {
            var asr = library.AI.Transcription;
            library.AI.Transcription = asr with { Server = server ?? asr.Server, ApiKey = apiKey ?? asr.ApiKey, Model = model ?? asr.Model };
        }
        else
        {
            var summary = library.AI.Summary;
            library.AI.Summary = summary with { Server = server ?? summary.Server, ApiKey = apiKey ?? summary.ApiKey, Model = model ?? summary.Model };
        }
    }

    public void TestConnection()
    {
        CommitServer();
        // The reload count is part of the key LoadModelsIfChanged compares. That is what lets the
        // same server and key be asked again.
        catalog.Reload();
        LoadModelsIfChanged();
        if (purpose == AIPurpose.Transcription) library.CheckConnectionAsync();
        else library.CheckSummaryConnectionAsync();
    }

    /// <summary>
    /// Rewrites the address without credentials if that is not what is stored, and loads the model list
    /// for it. The text box stores every keystroke, so this waits until focus leaves.
    /// </summary>
    public void CommitServer()
    {
        var tidy = ServerAddress.WithoutCredentials(Settings.Server);
        if (tidy != Settings.Server) Update(server: tidy);
        // Set even when nothing was rewritten, so ListedServer follows the address as it now
        // stands.
        committedServer = tidy;
        LoadModelsIfChanged();
    }

    public void Dispose()
    {
        library.AI.Changed -= RefreshLater;
        library.Changed -= RefreshLater;
        loading?.Cancel();
    }

    private void RefreshLater() => dispatcher.BeginInvoke(Refresh);

    private void Refresh()
    {
        var entries = OfferedModels();
        // The dropdown is rebuilt only when the entries actually differ, not on every settings
        // change.
        if (!entries.SequenceEqual(modelEntries))
        {
            modelEntries = entries;
            Changed(nameof(ModelEntries));
        }
        // By the INotifyPropertyChanged convention, an empty property name asks bindings to
        // re-read every property.
        Changed("");
        // A changed key or server arrives through here as well, so the list may need fetching
        // again.
        LoadModelsIfChanged();
    }

    /// <summary>
    /// The offered models for the model dropdown. The catalog's own list if it has one; otherwise what was
    /// chosen plus the preset's suggestion, since that is all there is to offer. The chosen model is always
    /// among them.
    /// </summary>
    private IReadOnlyList<PopUpEntry> OfferedModels()
    {
        var chosen = Settings.Model;
        IReadOnlyList<string> names;
        if (catalog.Current == ModelCatalog.State.Listed) names = catalog.Offered;
        else
        {
            // A chosen "a" with suggestion "a" gives just "a". Empty names are dropped, so with
            // nothing chosen and no suggestion the list is empty.
            names = new[] { chosen, Preset.SuggestedModel(purpose) ?? "" }.Where(name => name.Length > 0).Distinct().ToList();
        }
        var entries = names.Select(name => PopUpEntry.Item(name, name)).ToList();
        // The chosen value is always present. Nothing chosen puts an empty placeholder first. A
        // chosen "z" against a list of "x" and "y" gives "z (not offered)", "x", "y".
        if (chosen.Length == 0) entries.Insert(0, PopUpEntry.Item("", L.T("Choose a model")));
        else if (!names.Contains(chosen)) entries.Insert(0, PopUpEntry.Item(chosen, L.T("{0} (not offered)", chosen)));
        return entries;
    }

    /// <summary>Asks the service what it can do, once per server address, key and reload.</summary>
    private void LoadModelsIfChanged()
    {
        // A page in the background never spends a request.
        if (!isActive) return;
        var server = ListedServer;
        // Server, key and reload count are joined by newlines. A change in any one of them gives a
        // different key.
        var current = $"{server}\n{Settings.ApiKey}\n{catalog.Reloads}";
        if (current == listedFrom) return;
        // Recorded before the request, so repeated calls while it is in flight do not start it
        // again.
        listedFrom = current;
        loading?.Cancel();
        loading = new CancellationTokenSource();
        _ = LoadModelsAsync(server, loading.Token);
    }

    private async Task LoadModelsAsync(string server, CancellationToken cancellation)
    {
        // The request uses the listed server rather than the stored one, so an address still being
        // typed is never queried.
        var settings = purpose == AIPurpose.Transcription ? library.AI.Transcription with { Server = server } : (IAIServiceSettings)(library.AI.Summary with { Server = server });
        var found = await catalog.LoadAsync(settings, purpose, http, appVersion, cancellation);
        // When LoadAsync reports false, the chosen model is left as it is.
        if (!found) return;
        // A list that does not hold the chosen model: choose a model the service is offering rather
        // than keep one it will not serve.
        if (catalog.Current == ModelCatalog.State.Listed && !catalog.Offered.Contains(Settings.Model))
        {
            var suggested = Preset.SuggestedModel(purpose);
            // Replaced only when the suggestion is on the list; otherwise the old choice stays and
            // shows as not offered.
            if (suggested != null && catalog.Offered.Contains(suggested)) Update(model: suggested);
        }
    }
}
