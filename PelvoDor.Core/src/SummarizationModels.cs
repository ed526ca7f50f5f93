using System;
using System.Collections.Generic;

namespace PelvoDor.Core;

/// <summary>
/// What the transcription of one call produced: the timed lines that were
/// said, each with its channel and, when known, its speaker, and the language.
/// </summary>
public sealed record TranscriptionResult(
    IReadOnlyList<TranscriptionResult.Turn> Turns,
    string Language)
{
    public sealed record Turn(
        TranscriptChannel Channel,
        double Start,
        double End,
        string Text,
        int? Speaker = null);
}

/// <summary>
/// Every way a transcription can fail, each with words worth showing someone.
/// </summary>
public sealed class TranscriptionError : Exception
{
    /// <summary>
    /// Each kind has exactly one factory below, and callers branch on Reason rather than on the
    /// message, which is localised or comes from the server.
    /// </summary>
    public enum Kind { BadServerURL, Server, UnreadableResponse, Unsplittable, TrialEnded }

    public Kind Reason { get; }
    /// <summary>
    /// Only Server sets this; every other kind leaves it at 0.
    /// </summary>
    public int Status { get; }

    /// <summary>
    /// What the server itself said, for putting on the record; see
    /// <see cref="SummaryError.Detail"/>.
    /// </summary>
    public string Detail { get; }

    /// <summary>
    /// Status stays 0 and Detail stays empty unless a factory passes them, so neither is null for
    /// kinds that had no server answer.
    /// </summary>
    private TranscriptionError(Kind reason, string message, int status = 0, string detail = "")
        : base(message)
    {
        Reason = reason;
        Status = status;
        Detail = detail;
    }

    public static TranscriptionError BadServerURL() =>
        new(Kind.BadServerURL, L.T("The transcription server address isn't a valid URL."));

    /// <summary>
    /// When ExplainsRefusal holds for the code, the server's own words are the whole message;
    /// otherwise the message names the code and quotes the detail. Detail keeps the raw body either
    /// way.
    /// </summary>
    public static TranscriptionError Server(int code, string detail) =>
        new(Kind.Server,
            AIProviderExtensions.ExplainsRefusal(code)
                ? detail : L.T("The transcription server answered {0}: {1}", code, detail),
            code, detail);

    /// <summary>
    /// The provider has ended the trial allowance; <paramref name="detail"/>
    /// is what it said, and not ours to reword.
    /// </summary>
    public static TranscriptionError TrialEnded(string detail) =>
        new(Kind.TrialEnded, detail, detail: detail);

    public static TranscriptionError UnreadableResponse() =>
        new(Kind.UnreadableResponse,
            L.T("The transcription server sent a response the app doesn't understand."));

    /// <summary>
    /// The detail appears twice, once inside the readable message and once untouched in Detail for
    /// the record.
    /// </summary>
    public static TranscriptionError Unsplittable(string detail) =>
        new(Kind.Unsplittable,
            L.T("This server doesn't separate speakers, and the recording's channels couldn't be split: {0}",
                detail),
            detail: detail);
}

/// <summary>
/// Every way a summary can fail, each with words worth showing someone.
/// </summary>
public sealed class SummaryError : Exception
{
    /// <summary>
    /// Each kind has exactly one factory below, and callers branch on Reason rather than on the
    /// message, which is localised or comes from the server.
    /// </summary>
    public enum Kind { BadServerURL, Server, EmptyAnswer, CutOff, Declined, TrialEnded, ReasoningOutOfContext }

    public Kind Reason { get; }
    /// <summary>
    /// Only Server sets this; every other kind leaves it at 0.
    /// </summary>
    public int Status { get; }

    /// <summary>
    /// What the server itself said, for putting on the record when the user
    /// wants the whole conversation with a provider. When the reason carries
    /// a message from the provider (<see cref="TrialEnded"/>) it is that same
    /// text; for a server error it is the body the server sent, which the
    /// message shows as well.
    /// </summary>
    public string Detail { get; }

    /// <summary>
    /// Status stays 0 and Detail stays empty unless a factory passes them, so neither is null for
    /// kinds that had no server answer.
    /// </summary>
    private SummaryError(Kind reason, string message, int status = 0, string detail = "")
        : base(message)
    {
        Reason = reason;
        Status = status;
        Detail = detail;
    }

    public static SummaryError BadServerURL() =>
        new(Kind.BadServerURL, L.T("The summary server address isn't a valid URL."));

    /// <summary>
    /// Same rule as TranscriptionError.Server: for a code that ExplainsRefusal accepts, the body is
    /// shown as it came; for any other, it is prefixed with the status.
    /// </summary>
    public static SummaryError Server(int code, string detail) =>
        new(Kind.Server,
            AIProviderExtensions.ExplainsRefusal(code)
                ? detail : L.T("The summary server answered {0}: {1}", code, detail),
            code, detail);

    public static SummaryError EmptyAnswer() =>
        new(Kind.EmptyAnswer, L.T("The summary server returned no usable text."));

    public static SummaryError CutOff() =>
        new(Kind.CutOff, L.T("The summary model stopped before finishing its answer."));

    /// <summary>
    /// The provider has ended the trial allowance; <paramref name="detail"/>
    /// is what it said, and not ours to reword.
    /// </summary>
    public static SummaryError TrialEnded(string detail) =>
        new(Kind.TrialEnded, detail, detail: detail);

    /// <summary>
    /// The server refused one of the request's parameters (a 400, worded as <see cref="Server"/>);
    /// the next, plainer attempt may succeed.
    /// </summary>
    public static SummaryError ReasoningOutOfContext(int code, string detail) =>
        new(Kind.ReasoningOutOfContext, L.T("The summary server answered {0}: {1}", code, detail), code, detail);

    public static SummaryError Declined() =>
        new(Kind.Declined,
            L.T("The model declined to summarise this call."));
}

/// <summary>
/// The instruction that turns a transcript into a <see cref="CallSummary"/>:
/// what to answer with, the field names the parser expects, and the bar for a
/// decision or an action on a call.
/// </summary>
internal static class SummaryInstructions
{
    /// <summary>
    /// The key names and their spelling here are the ones the parser reads, so renaming a field
    /// means changing both. Text refers to a call date and a list of days "given below" that it
    /// doesn't contain itself, so whatever follows it in the prompt has to supply them.
    /// </summary>
    private const string Source =
        "You summarise recorded phone calls and meetings from their transcripts. The " 
        + "transcript labels the person who made the recording as \"Me\" and the " 
        + "other side as \"Them\". When the other side had several people and " 
        + "speech recognition told their voices apart, they are \"Speaker 1\", " 
        + "\"Speaker 2\" and so on, and a name in place of a label is that " 
        + "person's known name. The transcript comes from speech recognition, so " 
        + "expect misheard or duplicated words and read through them.\r\n" 
        + "\r\n" 
        + "Answer with one JSON object and nothing else:\r\n" 
        + "{\"topic\": \"...\", \"headline\": \"...\", \"summary\": \"...\", " 
        + "\"decisions\": [], \"actions\": [], \"tags\": [\"...\"], " 
        + "\"agreements\": [], \"speakers\": {}}\r\n" 
        + "- \"topic\": 2 to 5 words naming the subject, like a title, with no " 
        + "final period.\r\n" 
        + "- \"headline\": exactly one sentence, at most 20 words, saying what " 
        + "the call was about.\r\n" 
        + "- \"summary\": at most 3 sentences covering the topic and how the call " 
        + "ended.\r\n" 
        + "- \"decisions\": every decision reached in the call, most important " 
        + "first, as objects {\"text\": \"...\", \"comment\": \"...\", " 
        + "\"proposed_by\": \"them\", \"agreed_by\": \"both\", " 
        + "\"topic\": \"...\", \"at\": \"m:ss\"}. " 
        + "\"text\" states the decision in one sentence; \"comment\" adds the reason, " 
        + "condition or open question around it in one short sentence, or is null; " 
        + "\"proposed_by\" is who suggested it and \"agreed_by\" who accepted it: " 
        + "\"you\" for the person who recorded, \"them\" for the other side, " 
        + "\"both\" for both, or null when the transcript does not show it; " 
        + "\"topic\" names the part of the call it belongs to in 1 to 3 words; "
        + "\"at\" is the timestamp where it was settled.\r\n" 
        + "- \"actions\": every task someone took on or was asked to do, in the " 
        + "order they came up, as objects {\"text\": \"...\", \"owner\": " 
        + "\"you\", \"due\": \"...\", \"due_date\": \"YYYY-MM-DD\", " 
        + "\"due_weekday\": \"Friday\", " 
        + "\"topic\": \"...\", \"at\": \"m:ss\"}. \"text\" starts with a verb; " 
        + "\"owner\" is \"you\" when the person who recorded has to do it, " 
        + "\"them\" for the other side, \"both\" for both; \"due\" says by when, " 
        + "as the call puts it, like \"by Friday\", or is null; \"due_date\" and " 
        + "\"due_weekday\" are that day, worked out as for \"agreements\", or " 
        + "null when \"due\" names no day; \"topic\" and \"at\" as for " 
        + "decisions, with the same topic names.\r\n" 
        + "A long call can have up to 15 decisions and 25 actions. Merge repeated " 
        + "ones and leave out small talk. Use empty lists when there are none.\r\n" 
        + "- \"tags\": 1 to 3 short tags (one or two words, capitalised) that sort " 
        + "the call, such as Work, Clients, Hiring or Personal.\r\n" 
        + "- \"agreements\": the meetings, calls, deadlines and reminders agreed " 
        + "in the call that fall on a definite day, as objects {\"title\": " 
        + "\"...\", \"kind\": \"meeting\", \"owner\": \"you\", \"date\": " 
        + "\"YYYY-MM-DD\", \"weekday\": \"Wednesday\", \"time\": \"HH:MM\", " 
        + "\"duration_minutes\": 30, \"quote\": \"...\", \"at\": \"m:ss\"}. " 
        + "\"title\" is a short calendar entry title naming who or what; " 
        + "\"kind\" is \"meeting\" for a call or meeting with someone, " 
        + "\"deadline\" for something due by that day, \"reminder\" for anything " 
        + "else to do then; " 
        + "\"owner\" is \"you\", \"them\" or \"both\", whoever has to act; \"time\" and " 
        + "\"duration_minutes\" are null unless the call names them; \"weekday\" is " 
        + "the English name of that day of the week, as the call names it; " 
        + "\"quote\" repeats the words that set it; " 
        + "\"at\" is the timestamp of those words. " 
        + "Work the date out from the call date and the list of days given below. " 
        + "Leave out anything without a definite day, like \"sometime soon\". " 
        + "Use an empty list when there are none.\r\n" 
        + "- \"speakers\": the names of the people labelled \"Them\" or \"Speaker N\", " 
        + "as {\"Speaker 1\": \"Anna\"}, only when the call makes a name clear, for " 
        + "example when they introduce themselves or someone greets them by name. " 
        + "Leave out anyone whose name is not clear and never guess. Use {} when " 
        + "there are none.\r\n" 
        + "Use only what the transcript says; if there is too little to summarise, say " 
        + "so in one short sentence and leave the lists empty.";

    /// <summary>
    /// Source is written with "\r\n", but Text always has plain "\n" line endings, and it is built
    /// once, when the type is first used.
    /// </summary>
    public static string Text { get; } = Source.ReplaceLineEndings("\n");
}
