/*
 * Turns a call's transcript segments into one text prompt and gets a structured summary back from
 * an AI service, through either a messages-style or a chat-completions-style API. SummarizeAsync
 * builds timestamped lines, adds the date context, known tags and language rule to the
 * instructions, then sends an ordered list of request bodies one at a time. A 400 reply moves on
 * to the next body, and any other failure ends the call. CompleteAsync sends one body and pulls
 * out the answer text. Parse then reads a JSON object out of that text, or falls back to treating
 * the whole text as the summary, and each nested list is cleaned, deduplicated and capped by its
 * own helper.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>Writes a call's summary from its transcript with an AI service.</summary>
public sealed class SummaryClient(SummarySettings settings, AppHttp http, AppVersion appVersion)
{
    private readonly AppHttp http = http;
    private readonly AppVersion appVersion = appVersion;
    /// <summary>
    /// Counts characters of the joined transcript, not tokens. A longer transcript keeps only its
    /// last characters.
    /// </summary>
    private const int TranscriptCharacterLimit = 300000;
    public SummarySettings Settings { get; } = settings;

    public static string Instructions => SummaryInstructions.Text;

    /// <summary>
    /// Read again on each use, so a change to the settings applies to the next request.
    /// </summary>
    private AIPresetAPI Api => Settings.Api(AIPurpose.Summary);

    public async Task<CallSummary> SummarizeAsync(
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<string>? knownTags = null,
        DateTimeOffset? recordedAt = null,
        string? languageRule = null,
        Func<TranscriptSegment, string>? label = null,
        CancellationToken cancellation = default)
    {
        // The default label only tells the user's own channel apart from everyone else.
        label ??= segment => segment.Channel == TranscriptChannel.Me ? "Me" : "Them";

        IEnumerable<string> lines = segments.Select(segment =>
        {
            // The cast drops fractional seconds, and minutes are not wrapped into hours: 125.7
            // gives "[2:05]" and 3725 gives "[62:05]".
            long cuedAt = (long)segment.StartTime;
            return string.Create(CultureInfo.InvariantCulture, $"[{cuedAt / 60}:{cuedAt % 60:00}] {label(segment)}: {segment.Text}");
        });
        string transcript = string.Join("\n", lines);
        if (transcript.Length > TranscriptCharacterLimit)
        {
            // Keeps the end of the call and drops its beginning. Where the cut falls, the first
            // line may start mid-line.
            transcript = transcript[^TranscriptCharacterLimit..];
        }

        AIPresetAPI api = Api;
        string instructions = Instructions;
        if (recordedAt.HasValue)
        {
            instructions += "\n\n" + CallDateContext(recordedAt.Value);
        }

        IReadOnlyList<string> tags = knownTags ?? [];
        if (tags.Count > 0)
        {
            // Only the first 100 known tags are listed, which bounds the prompt size.
            instructions += $"\nThese tags have been used before: {string.Join(", ", tags.Take(100))}. Reuse one when it fits, and add a new one only for a call that genuinely stands apart.";
        }
        if (!string.IsNullOrWhiteSpace(languageRule))
        {
            instructions += $"\n{languageRule}";
        }

        // Each list is ordered from the most constrained request to the plainest, so a parameter
        // the server refuses can be dropped on the next try.
        List<Dictionary<string, object?>> attempts = api == AIPresetAPI.Anthropic
            ? MessagesAttempts(Settings.Model, instructions, transcript)
            : ChatCompletionAttempts(instructions, transcript);
        // Only the last attempt's error reaches the caller. Earlier ones are swallowed only when
        // they are the 400-based ReasoningOutOfContext kind.
        for (int index = 0; index < attempts.Count; index++)
        {
            try
            {
                string answer = await CompleteAsync(attempts[index], cancellation).ConfigureAwait(false);
                return Parse(answer, recordedAt);
            }
            catch (SummaryError error) when (index + 1 < attempts.Count && error.Reason == SummaryError.Kind.ReasoningOutOfContext)
            {
                continue;
            }
        }
        // Reached only if the attempt list is empty, because every attempt either returns or
        // throws.
        throw SummaryError.EmptyAnswer();
    }

    public Task<string> CheckConnectionAsync(CancellationToken cancellation = default) =>
        ConnectionCheck.RunAsync(Settings, AIPurpose.Summary, http, appVersion, cancellation);

    private List<Dictionary<string, object?>> ChatCompletionAttempts(string instructions, string transcript)
    {
        // The trial provider gets a single body with no temperature or token cap, so it has no
        // fallback.
        if (Settings.Provider == AIProvider.LanvovexTrial)
        {
            return [Attempt(reasoning: true)];
        }

        // The order is: the capped request with temperature first, then the same request without
        // those fields in case the server rejects them.
        var attempts = new List<Dictionary<string, object?>> { Attempt(reasoning: false), Attempt(reasoning: true) };
        if (SendsChatTemplateHints)
        {
            // The quiet variant is a copy of the capped attempt plus a template flag that turns
            // thinking off. It goes in front, so non-cloud servers try it first and can drop it
            // after a 400.
            var quiet = new Dictionary<string, object?>();
            foreach (var pair in Attempt(reasoning: false))
            {
                quiet[pair.Key] = pair.Value;
            }
            quiet["chat_template_kwargs"] = new Dictionary<string, object?> { ["enable_thinking"] = false };
            attempts.Insert(0, quiet);
        }
        return attempts;

        Dictionary<string, object?> Attempt(bool reasoning)
        {
            var attempt = new Dictionary<string, object?>
            {
                ["model"] = Settings.Model,
                ["messages"] = new[]
                {
                    new Dictionary<string, object?> { ["role"] = "system", ["content"] = instructions },
                    new Dictionary<string, object?> { ["role"] = "user", ["content"] = $"Transcript:\n{transcript}" },
                },
            };
            // A reasoning attempt leaves out temperature and max_tokens, so the service uses its
            // own defaults.
            if (!reasoning)
            {
                attempt["temperature"] = 0.2;
                attempt["max_tokens"] = 3000;
            }
            return attempt;
        }
    }

    private static List<Dictionary<string, object?>> MessagesAttempts(string model, string instructions, string transcript)
    {
        Dictionary<string, object?> Core() => new()
        {
            ["model"] = model,
            ["max_tokens"] = 16000,
            ["system"] = instructions,
            ["messages"] = new[] { new Dictionary<string, object?> { ["role"] = "user", ["content"] = $"Transcript:\n{transcript}" } },
        };
        // The first body asks for low effort. The second is the same request without
        // output_config, for servers that reply 400 to that field.
        return
        [
            new Dictionary<string, object?>(Core()) { ["output_config"] = new Dictionary<string, object?> { ["effort"] = "low" } },
            Core(),
        ];
    }

    private bool SendsChatTemplateHints => Settings.ServicePreset(AIPurpose.Summary).Place != AIPresetPlace.Cloud;

    private async Task<string> CompleteAsync(Dictionary<string, object?> body, CancellationToken cancellation)
    {
        AIPresetAPI api = Api;
        Uri url = ServerAddress.Endpoint(api == AIPresetAPI.Anthropic ? "v1/messages" : "v1/chat/completions", Settings.Server)
            ?? throw SummaryError.BadServerURL();

        // The JSON is sent as raw UTF-8 bytes. ByteArrayContent carries no content type, so the
        // next line adds it.
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(JsonText.Compact(body))),
        };
        request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        RequestAuthorization.Authorize(request, Settings.ApiKey, Settings.Provider, api, appVersion);

        // The 600-second limit allows for slow local models working through a long transcript.
        HttpReply reply = await http.SendAsync(request, TimeSpan.FromSeconds(600), cancellation).ConfigureAwait(false);
        JsonElement? json = JsonRead.Object(reply.Body);
        if (reply.Status != 200)
        {
            JsonElement? error = json.HasValue ? JsonRead.Obj(json.Value, "error") : null;
            // Prefers the service's own error.message. Otherwise the first 300 characters of the
            // raw body serve as the detail.
            string detail = (error.HasValue ? JsonRead.Str(error.Value, "message") : null) ?? JsonRead.TextPrefix(reply.Body, 300);
            // The trial-end check runs before the status is mapped, so an ended trial is never
            // retried as a refused parameter.
            if (Settings.Provider.EndsTrial(reply.Status, error))
            {
                throw SummaryError.TrialEnded(detail);
            }
            appVersion.NoteRefusal(reply.Status);
            // A refused parameter leaves the plainer attempts to try.
            throw reply.Status == 400 ? SummaryError.ReasoningOutOfContext(reply.Status, detail) : SummaryError.Server(reply.Status, detail);
        }
        // A truncated reply is rejected before the text is read, so half an answer is never parsed
        // as a summary.
        if (WasCutOff(json))
        {
            throw SummaryError.CutOff();
        }
        string? answer = api == AIPresetAPI.Anthropic ? MessagesText(json) : ChatCompletionText(json);
        if (string.IsNullOrEmpty(answer))
        {
            throw SummaryError.EmptyAnswer();
        }
        return answer;
    }

    /// <summary>True when the service stopped because it ran out of room rather than because it finished.</summary>
    private static bool WasCutOff(JsonElement? json)
    {
        // Both reply shapes are checked whatever API was used. A missing choices list or
        // finish_reason just leaves that reason null.
        string? openAIReason = json.HasValue ? JsonRead.Objs(json.Value, "choices")?.FirstOrDefault() is { } choice ? JsonRead.Str(choice, "finish_reason") : null : null;
        string? messagesReason = json.HasValue ? JsonRead.Str(json.Value, "stop_reason") : null;
        return openAIReason == "length" || messagesReason == "max_tokens";
    }

    private static string? ChatCompletionText(JsonElement? json)
    {
        IReadOnlyList<JsonElement>? choices = json.HasValue ? JsonRead.Objs(json.Value, "choices") : null;
        if (choices is null || choices.Count == 0)
        {
            return null;
        }
        JsonElement? message = JsonRead.Obj(choices[0], "message");
        return message.HasValue ? JsonRead.Str(message.Value, "content") : null;
    }

    private static string? MessagesText(JsonElement? json)
    {
        // A refusal is raised as its own error here, rather than coming back as empty text.
        if ((json.HasValue ? JsonRead.Str(json.Value, "stop_reason") : null) == "refusal")
        {
            throw SummaryError.Declined();
        }
        var blocks = json.HasValue ? JsonRead.Objs(json.Value, "content") : null;
        blocks ??= [];
        // Joins every text block in order and skips other block types. With no text blocks the
        // result is empty, which CompleteAsync reports as an empty answer.
        return String.Concat(
            from block in blocks where JsonRead.Str(block, "type") == "text" select JsonRead.Str(block, "text"));
    }

    /// <summary>The call's day and the three weeks after it, named on the device and handed to the model.</summary>
    public static string CallDateContext(DateTimeOffset recordedAt, LocalCalendar? calendar = null)
    {
        LocalCalendar local = calendar ?? LocalCalendar.Current;
        // The invariant culture keeps day names in English whatever the device's language is.
        string today = local.WallClock(recordedAt).ToString("dddd yyyy-MM-dd 'at' HH:mm", CultureInfo.InvariantCulture);
        DateTimeOffset start = local.StartOfDay(recordedAt);
        // Counts from the start of the call's local day, so a call on a Tuesday lists the
        // following Wednesday through the Tuesday three weeks later.
        IEnumerable<string> days = Enumerable.Range(1, 21).Select(day => local.WallClock(local.AddingDays(start, day)).ToString("ddd yyyy-MM-dd", CultureInfo.InvariantCulture));
        return $"The call was recorded on {today}. The days after it: {string.Join(", ", days)}.";
    }

    /// <summary>
    /// Compared against lowercased names, so "Unknown" and "N/A" are caught too.
    /// </summary>
    private static readonly HashSet<string> NamePlaceholders = ["me", "them", "you", "unknown", "null", "none", "n/a"];

    // MARK: - Parsing (a service does not always stay inside the envelope)

    public static CallSummary Parse(string answer, DateTimeOffset? recordedAt = null)
    {
        string cleaned = WithoutReasoning(answer);
        // Taking the span from the first to the last brace drops any prose or fences the service
        // put around the object.
        int firstBrace = cleaned.IndexOf('{');
        int lastBrace = cleaned.LastIndexOf('}');
        var json =
            firstBrace >= 0 && firstBrace < lastBrace ? JsonRead.Object(cleaned[firstBrace..(lastBrace + 1)]) : null;
        if (json is { } summary)
        {
            string? headline = JsonRead.Str(summary, "headline")?.Trim();
            string? gist = JsonRead.Str(summary, "summary")?.Trim();
            // Either field is enough. A missing headline is taken from the summary's first
            // sentence, and a missing summary reuses the headline.
            if (headline is { Length: > 0 } || gist is { Length: > 0 })
            {
                string? topic = JsonRead.Str(summary, "topic")?.Trim().Trim('.');
                return new CallSummary(headline is { Length: > 0 } ? headline : FirstSentence(gist!), gist is { Length: > 0 } ? gist : headline!)
                {
                    Topic = topic is { Length: > 0 } ? topic : null,
                    Decisions = Decisions(JsonRead.Member(summary, "decisions")),
                    Actions = Actions(JsonRead.Member(summary, "actions"), recordedAt),
                    Tags = UniqueTags(TextItems(JsonRead.Member(summary, "tags"))),
                    Agreements = Agreements(JsonRead.Member(summary, "agreements"), recordedAt),
                    SpeakerNames = SpeakerNames(JsonRead.Member(summary, "speakers")),
                };
            }
        }
        // Reached when no object parsed or the object had neither field. Text that still starts
        // with a brace is taken as truncated JSON, and any other text becomes the summary itself.
        string trimmed = cleaned.Replace("```json", "").Replace("```", "").Trim();
        if (trimmed.Length == 0)
        {
            throw SummaryError.EmptyAnswer();
        }
        return trimmed.StartsWith('{') ? throw SummaryError.CutOff() : new CallSummary(FirstSentence(trimmed), trimmed);
    }

    /// <summary>
    /// Strips each closed &lt;think&gt;…&lt;/think&gt; block, then cuts everything from an opening
    /// tag that has no close. For example, "a&lt;think&gt;x&lt;/think&gt;b&lt;think&gt;y" becomes
    /// "ab".
    /// </summary>
    private static string WithoutReasoning(string answer)
    {
        string reply = answer;
        while (true)
        {
            int opening = reply.IndexOf("<think>", StringComparison.Ordinal);
            if (opening < 0)
            {
                break;
            }
            int closing = reply.IndexOf("</think>", opening + "<think>".Length, StringComparison.Ordinal);
            if (closing < 0)
            {
                break;
            }
            reply = reply.Remove(opening, closing + "</think>".Length - opening);
        }
        int unclosed = reply.IndexOf("<think>", StringComparison.Ordinal);
        return unclosed >= 0 ? reply[..unclosed] : reply;
    }

    private static IEnumerable<string> TextItems(JsonElement? value) =>
        from raw in JsonRead.AsItems(value).Select(item => JsonRead.AsString(item)) where raw is not null let item = raw.Trim() where item.Length > 0 select item;

    private static IEnumerable<JsonElement> Objects(JsonElement? value) =>
        from item in JsonRead.AsItems(value) where item.ValueKind == JsonValueKind.Object select item;

    private static string? Trimmed(JsonElement? value, int limit)
    {
        // Trims first and then cuts to the limit, so the limit counts visible characters. Text
        // that ends up empty becomes null.
        string text = (JsonRead.AsString(value) is string raw ? raw.Trim() : "").Prefix(limit);
        return text.Length > 0 ? text : null;
    }

    /// <summary>The names the service gave to the speakers, keyed by the label it was shown. Placeholders
    /// and generic speaker labels are skipped, and an overlong list counts as none.</summary>
    private static IReadOnlyDictionary<string, string> SpeakerNames(JsonElement? value)
    {
        var relabelled = new Dictionary<string, string>();
        if (value is not { ValueKind: JsonValueKind.Object } json)
        {
            return relabelled;
        }
        foreach (var pair in json.EnumerateObject())
        {
            if (JsonRead.AsString(pair.Value) is not { } raw)
            {
                continue;
            }
            if (Speaker.CleanName(raw) is not { } name)
            {
                continue;
            }
            string lowered = name.Lowercased();
            // Also skips generic labels such as "Speaker 2". When two labels trim to the same key,
            // the later name wins.
            if (NamePlaceholders.Contains(lowered) || lowered.StartsWith("speaker", StringComparison.Ordinal))
            {
                continue;
            }
            relabelled[pair.Name.Trim()] = name;
        }
        // It is asked to name only those it is sure of; a long list is it putting a name to every voice.
        return relabelled.Count <= 8 ? relabelled : new Dictionary<string, string>();
    }

    private static ValueList<Decision> Decisions(JsonElement? value)
    {
        var seen = new HashSet<string>();
        var found = new List<Decision>();
        foreach (var item in Objects(value))
        {
            // Duplicates are matched case-insensitively on the trimmed, shortened text, and the
            // first one seen is kept. Items without text are dropped.
            if (Trimmed(JsonRead.Member(item, "text"), 300) is not { } text || !seen.Add(text.Lowercased()))
            {
                continue;
            }
            found.Add(new Decision(text, Trimmed(JsonRead.Member(item, "comment"), 300), OwnerOf(JsonRead.Member(item, "proposed_by")), OwnerOf(JsonRead.Member(item, "agreed_by")), Trimmed(JsonRead.Member(item, "topic"), 40), TimestampSeconds(JsonRead.Member(item, "at"))));
        }
        // Capped after deduplication, so up to 15 distinct decisions survive.
        return ValueList.ToValueList(found.Take(15));
    }

    private static ValueList<ActionItem> Actions(JsonElement? value, DateTimeOffset? recordedAt)
    {
        var seen = new HashSet<string>();
        var found = new List<ActionItem>();
        foreach (var item in Objects(value))
        {
            if (Trimmed(JsonRead.Member(item, "text"), 300) is not { } text || !seen.Add(text.Lowercased()))
            {
                continue;
            }
            // The due date is kept only if it is valid and not before the call's day. The
            // free-text "due" is kept separately either way.
            var dueAt = DateOf(JsonRead.Member(item, "due_date"), JsonRead.Member(item, "due_weekday"), recordedAt);
            found.Add(new ActionItem(text, OwnerOf(JsonRead.Member(item, "owner")), Trimmed(JsonRead.Member(item, "due"), 60), dueAt is { } due ? Agreement.DayOf(due) : null, Trimmed(JsonRead.Member(item, "topic"), 40), TimestampSeconds(JsonRead.Member(item, "at")), false));
        }
        return ValueList.ToValueList(found.Take(25));
    }

    /// <summary>A usable explicit date, moved to its weekday - or nothing, for one before the call's day or a garbled one.</summary>
    private static DateTimeOffset? DateOf(JsonElement? value, JsonElement? weekday, DateTimeOffset? notBefore)
    {
        if (Agreement.Date((JsonRead.AsString(value) is string raw ? raw.Trim() : "")) is not { } explicitDate)
        {
            return null;
        }
        // The stated weekday can move the explicit date, and the lower bound is checked on the
        // moved date.
        DateTimeOffset pinned = Agreement.Moving(explicitDate, JsonRead.AsString(weekday) is string day ? day : "");
        // The bound is the start of the call's local day, so a date on the call's own day still
        // counts. Without a recording time there is no bound.
        return notBefore is { } earliest && pinned < LocalCalendar.Current.StartOfDay(earliest) ? null : pinned;
    }

    private static Owner? OwnerOf(JsonElement? value)
    {
        if (JsonRead.AsString(value) is not string text)
        {
            return null;
        }
        // Matches on the trimmed, lowercased raw value, so "Me " and "me" map the same way.
        return OwnerExtensions.FromRawValue(text.Trim().Lowercased());
    }

    private static ValueList<Agreement> Agreements(JsonElement? value, DateTimeOffset? recordedAt)
    {
        var seen = new HashSet<string>();
        var found = new List<Agreement>();
        foreach (var item in Objects(value))
        {
            if (Trimmed(JsonRead.Member(item, "title"), 120) is not { } title)
            {
                continue;
            }
            // An agreement needs both a title and a usable date, or it is skipped.
            if (DateOf(JsonRead.Member(item, "date"), JsonRead.Member(item, "weekday"), recordedAt) is not { } when)
            {
                continue;
            }
            string? time = JsonRead.Str(item, "time") is string given && Agreement.MinutesIntoDay(given) is { } minutes ? Agreement.TimeOf(minutes) : null;
            var agreement = new Agreement
            {
                RecordingId = 0,
                Title = title,
                Kind = (JsonRead.Str(item, "kind") is { } rawKind ? AgreementRawValues.KindFromRawValue(rawKind.Lowercased()) : null)
                    ?? (time is not null ? AgreementKind.InPerson : AgreementKind.Informal),
                Owner = OwnerOf(JsonRead.Member(item, "owner")),
                Day = Agreement.DayOf(when),
                Time = time,
                DurationMinutes = time is not null ? DurationMinutes(JsonRead.Member(item, "duration_minutes")) : null,
                Quote = Trimmed(JsonRead.Member(item, "quote"), 300),
                AtSeconds = TimestampSeconds(JsonRead.Member(item, "at")),
            };
            // Deduplicated by the agreement's own key before the cap of 8 is applied.
            if (seen.Add(agreement.DuplicateKey))
            {
                found.Add(agreement);
            }
        }
        return ValueList.ToValueList(found.Take(8));
    }

    private static int? DurationMinutes(JsonElement? value)
    {
        // Accepts a number or an integer string. Anything else gives null.
        double? raw = JsonRead.AsDouble(value) ?? (JsonRead.AsString(value) is string text ? Strings.Integer(text.Trim()) is long n ? n : (double?)null : null);
        if (raw is not { } number)
        {
            return null;
        }
        // The value is truncated and clamped to int range before the cast, then held between 5 and
        // 480 minutes. For example, 2.9 becomes 5, 600 becomes 480, and "45" stays 45.
        long clamped = (long)Math.Clamp(Math.Truncate(number), int.MinValue, int.MaxValue);
        return (int)Math.Min(Math.Max(clamped, 5), 480);
    }

    private static double? TimestampSeconds(JsonElement? value)
    {
        if (JsonRead.AsDouble(value) is double direct)
        {
            // Negative numbers are raised to zero.
            return Math.Max(direct, 0);
        }
        if (JsonRead.AsString(value) is not { } text)
        {
            return null;
        }
        // Reads "ss", "m:ss" or "h:mm:ss" by folding base 60: "1:02:05" becomes 3725. Empty pieces
        // are dropped, so "1::05" reads as 65. Four or more parts, or any non-integer part, gives
        // null.
        var parts = text.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries).Select(Strings.Integer).ToList();
        return parts.Count is < 1 or > 3 || parts.Contains(null) ? null : parts.Aggregate(0L, (total, part) => (total * 60) + part!.Value);
    }

    private static ValueList<string> UniqueTags(IEnumerable<string> tags)
    {
        var seen = new HashSet<string>();
        return ValueList.ToValueList(tags
            .Select(tag => tag.Prefix(24).TrimCharacters(character => character == '#' || character.IsWhitespace()))
            .Where(tag => tag.Length > 0 && seen.Add(tag.Lowercased()))
            .Take(3)
        );
    }

    /// <summary>The first sentence of the summary - the one-line gist that orients someone reading the diary.</summary>
    private static string FirstSentence(string text)
    {
        string sentence = Sentences.First(text).Trim();
        // Falls back to the whole text when no non-empty first sentence is found.
        return sentence.Length > 0 ? sentence : text;
    }
}
