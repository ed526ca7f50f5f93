using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// The model picker's state for one own service: what the service said it offers, or that it
/// did not say, and the line shown under the picker.
/// </summary>
public sealed class ModelCatalog : Observable
{
    public enum State { Unknown, Listed, Unlisted }

    private State current;
    private IReadOnlyList<string> offered = [];
    private string hint = "";

    public State Current { get => current; private set => Set(ref current, value); }

    /// <summary>The models the service offers for the purpose, once Listed.</summary>
    public IReadOnlyList<string> Offered { get => offered; private set => Set(ref offered, value); }

    public string Hint { get => hint; private set => Set(ref hint, value); }

    /// <summary>How often the list was asked for again, so the same server and key can be asked twice.</summary>
    public int Reloads { get; private set; }

    public void Reload() => Reloads++;

    /// <summary>Asks the service for its models. False when nothing usable came back or the
    /// request was cancelled.</summary>
    public async Task<bool> LoadAsync(IAIServiceSettings settings, AIPurpose purpose, AppHttp http,
        AppVersion appVersion, CancellationToken cancellation)
    {
        ListedModels listed;
        try { listed = await ModelList.FetchAsync(settings, purpose, http, appVersion, cancellation); }
        catch (OperationCanceledException) { return false; }
        if (cancellation.IsCancellationRequested) return false;

        if (listed.Status == (int)HttpStatusCode.OK && listed.Names.Count > 0)
        {
            Offered = ModelList.Offered(listed.Names, purpose);
            Hint = "";
            Current = State.Listed;
            return true;
        }
        Offered = [];
        // A service that answers without a list, or does not answer, leaves the name to be typed.
        Hint = listed.Status == (int)HttpStatusCode.OK
            ? L.T("The server doesn't list its models. Type the model name.")
            : ConnectionCheck.Failure(settings.Server ?? "", listed.Status);
        Current = State.Unlisted;
        return listed.Status == (int)HttpStatusCode.OK;
    }
}
