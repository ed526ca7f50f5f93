namespace PelvoDor.Core;

/// <summary>
///     The headers that say who a request is from. Each is set, not added, so a request never
///     carries one twice.
/// </summary>
public static class RequestAuthorization
{
    public static void SetHeader(this HttpRequestMessage request, string name, string value)
    {
        // Removing first replaces any earlier value. Adding without validation sends the value as
        // given.
        request.Headers.Remove(name);
        request.Headers.TryAddWithoutValidation(name, value);
    }

    /// <summary>
    ///     The bearer key, and the app's version for the app's own service only.
    /// </summary>
    public static void Authorize(this HttpRequestMessage request, string apiKey, AIProvider provider, AppVersion appVersion)
    {
        // An empty key sends no Authorization header.
        if (apiKey.Length > 0)
        {
            request.SetHeader("Authorization", "Bearer " + apiKey);
        }

        if (provider == AIProvider.Lanvovex)
        {
            appVersion.Tag(request, true);
        }
    }

    /// <summary>
    ///     Anthropic's, which aren't bearer tokens and name the version of the API.
    /// </summary>
    public static void Authorize(
        this HttpRequestMessage request,
        string apiKey,
        AIProvider provider,
        AIPresetAPI api,
        AppVersion appVersion)
    {
        // Every API other than Anthropic's uses the bearer form. The Anthropic form never tags the
        // app version.
        if (api != AIPresetAPI.Anthropic)
        {
            request.Authorize(apiKey, provider, appVersion);
            return;
        }

        if (apiKey.Length > 0)
        {
            request.SetHeader("x-api-key", apiKey);
        }

        // Always sent, even when there is no key.
        request.SetHeader("anthropic-version", AnthropicVersion);
    }

    private const string AnthropicVersion = "2023-06-01";
}
