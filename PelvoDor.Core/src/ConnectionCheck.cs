/*
 * Turns a connection test against the configured AI server into one user-facing message. A server
 * address that yields no health-check URIs fails at once. Otherwise the model list is fetched
 * first; if that fails for a reason other than a rejected key, each health-check URI is probed in
 * order. An http-only address adds a warning to success messages only.
 */
using System.Net;
using System.Net.Http;

namespace PelvoDor.Core;

public static class ConnectionCheck
{
    /// <summary>
    /// Caps how many model names Describe lists; with 15 offered names, 12 are joined and ", …" is
    /// appended.
    /// </summary>
    const int OfferedModelLimit = 12;

    public static async Task<string> RunAsync(
        IAIServiceSettings settings, AIPurpose purpose,
        AppHttp http, AppVersion appVersion,
        CancellationToken cancellation = default)
    {
        var healthChecks = ServerAddress.HealthChecks(settings.Server);
        if (healthChecks.Count == 0)
            return L.T("Not a valid URL.");

        var warning = ServerAddress.SendsKeyInTheClear(settings)
            ? " " + L.T("Warning: this address is http, so the API key travels unencrypted.") : "";

        var listed = await ModelList.FetchAsync(settings, purpose, http, appVersion, cancellation).ConfigureAwait(false);

        // A successful listing settles the result; for Gemini the model name is not compared
        // against the list.
        if (listed.Status == (int)HttpStatusCode.OK)
            return (settings.Provider == AIProvider.Gemini
                    ? L.T("Connected.")
                    : Describe(listed.Names, settings.Model, purpose))
                 + warning;

        // A rejected key is reported right away, without probing the health-check URIs.
        if (listed.Status is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden)
            return Failure(settings.Server, listed.Status);

        int? healthStatus = null;
        foreach (var uri in healthChecks)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            RequestAuthorization.Authorize(request, settings.ApiKey, settings.Provider, settings.Api(purpose), appVersion);

            int? status = null;
            try
            {
                // A request exception leaves status null, so the loop moves on to the next URI;
                // each probe has a six-second limit.
                status = (await http.SendAsync(request, TimeSpan.FromSeconds(6), cancellation).ConfigureAwait(false)).Status;
            }
            catch (HttpRequestException)
            {
            }

            if (status == (int)HttpStatusCode.OK)
                return L.T("Connected.") + warning;

            // Keeps the first non-null health status, so a later failure does not overwrite an
            // earlier one.
            healthStatus ??= status;
        }

        // The model-list status wins over any health status; if neither produced a status, the
        // message is "No answer".
        return Failure(settings.Server, listed.Status ?? healthStatus);
    }

    public static string Describe(IReadOnlyList<string> names, string model, AIPurpose purpose)
    {
        // An empty model name is checked before the list, so it is reported even when the server
        // lists models.
        if (model.Length == 0)
            return L.T("Connected, but no model is chosen. Choose one in Settings › Transcription & AI.");

        // An empty list gives nothing to compare against, so the result is plain success.
        if (names.Count == 0)
            return L.T("Connected.");

        if (names.Contains(model))
            return L.T("Connected; model “{0}” is available.", model);

        // Only names kept by ModelList.Offered for this purpose are suggested, up to
        // OfferedModelLimit.
        var offered = ModelList.Offered(names, purpose);
        var shown = string.Join(", ", offered.Take(OfferedModelLimit)) + (offered.Count > OfferedModelLimit ? ", …" : "");
        return L.T("Connected, but it has no model “{0}”. It offers: {1}.", model, shown);
    }

    /// <summary>
    /// Maps a status to a message: null means no reply, 401 or 403 means the key was refused, and
    /// any other code is shown as-is.
    /// </summary>
    public static string Failure(string server, int? status) =>
        status switch
        {
            null => L.T("No answer from {0}.", server),
            (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden => L.T("{0} refused the API key.", server),
            _ => L.T("{0} answered {1}. Check the server address.", server, status),
        };
}
