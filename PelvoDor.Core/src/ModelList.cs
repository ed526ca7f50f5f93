using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>
///     The server's answer: the models it lets the key use, in the order it answered in, or
///     none. OpenAI's, but on the now-usual path, which Gemini and Claude also serve.
/// </summary>
///
/// <remarks>
///     No attempt is made to tell chat models from speech ones: OpenAI doesn't name them
///     differently, so a guess is easier to be wrong than likely, and the list isn't shown as
///     fetched but (<see cref="ModelList.Offered" />) with what's plainly not for the purpose
///     taken out, on request.
/// </remarks>
public sealed record ListedModels(int? Status, IReadOnlyList<string> Names);

public static class ModelList
{
    /// <summary>
    ///     Typing, not knowledge of the models.
    /// </summary>
    public static async Task<ListedModels> FetchAsync(
        IAIServiceSettings settings, AIPurpose purpose, AppHttp http, AppVersion appVersion,
        CancellationToken cancellation = default)
    {
        var api = settings.Api(purpose);
        // With no usable server address no request is made. A null status means no answer.
        if (ServerAddress.Endpoint("v1/models", settings.Server) is not { } list)
        {
            return new ListedModels(null, []);
        }

        // Gemini's listing has no way to ask only for what it can do, so asking for everything
        // adds nothing; Anthropic's defaults to 20.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            api == AIPresetAPI.Anthropic ? ServerAddress.ListingAll(list) : list);
        request.Authorize(settings.ApiKey, settings.Provider, api, appVersion);
        HttpReply reply;
        try
        {
            // A transport failure looks the same as having no server: a null status and no names.
            reply = await http.SendAsync(request, TimeSpan.FromSeconds(6), cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return new ListedModels(null, []);
        }

        if (reply.Status != 200)
        {
            // The status is kept so callers can tell a refusal from no answer.
            return new ListedModels(reply.Status, []);
        }

        // A body that isn't an object, or has no "data", gives a 200 with no names. Items without
        // a string "id" are dropped.
        var answer = JsonRead.Object(reply.Body) is { } document ? JsonRead.Objs(document, "data") : null;
        answer ??= [];
        return new ListedModels(
            reply.Status,
            answer.Select(model => JsonRead.Str(model, "id")).OfType<string>()
                .Select(WithoutResourcePrefix).ToList());
    }

    public static IReadOnlyList<string> Offered(IReadOnlyList<string> names, AIPurpose purpose)
    {
        var wanted = names.Where(name =>
        {
            // Hints are lowercase, so matching ignores the name's case.
            var id = name.Lowercased();
            return purpose == AIPurpose.Summary
                ? !NotForChat.Any(hint => id.Contains(hint, StringComparison.Ordinal))
                : SpeechHints.Any(hint => id.Contains(hint, StringComparison.Ordinal));
        }).ToList();
        // If the filter leaves nothing, every name is offered instead. Distinct compares exactly,
        // so names that differ only in case both stay.
        return (wanted.Count > 0 ? wanted : names).Distinct().Order(
            Comparer<string>.Create(Strings.LocalizedStandardCompare)).ToList();
    }

    /// <summary>
    ///     Guessed chat model: among those not plainly for something else, in order, the first
    ///     whose name says instruct or chat, else the first of them.
    /// </summary>
    public static string? LikelyChatModel(IReadOnlyList<string> names)
    {
        // Sorted first, so the pick doesn't depend on the order the server answered in. Returns
        // null when nothing is left.
        var candidates = names
            .Where(name =>
                !NotForChat.Any(
                    hint => name.Lowercased().Contains(hint, StringComparison.Ordinal)))
            .Order(Comparer<string>.Create(Strings.LocalizedStandardCompare))
            .ToList();
        return candidates.FirstOrDefault(name =>
                ChatHints.Any(hint => name.Lowercased().Contains(hint, StringComparison.Ordinal)))
                ?? candidates.FirstOrDefault();
    }

    private static string WithoutResourcePrefix(string name)
    {
        const string resourcePrefix = "models/";
        // Example: "models/x" becomes "x". Only a leading prefix is cut.
        return name.StartsWith(resourcePrefix, StringComparison.Ordinal)
            ? name[resourcePrefix.Length..]
            : name;
    }

    /// <summary>
    /// Matched as substrings, so short hints such as "asr" also match inside longer words.
    /// </summary>
    private static readonly string[] SpeechHints =
        ["whisper", "voxtral", "parakeet", "canary", "asr", "stt"];

    /// <summary>
    /// "whisper" and "voxtral" are here too, which keeps speech models out of chat lists.
    /// </summary>
    private static readonly string[] NotForChat =
    [
        "whisper", "transcribe", "tts", "embed", "dall-e", "image", "moderation",
        "realtime", "audio", "sora", "rerank", "voxtral", "parakeet", "babbage", "davinci", "ocr",
        "bge-", "minilm", "guard", "search", "vision",
    ];

    private static readonly string[] ChatHints = ["instruct", "chat"];
}
