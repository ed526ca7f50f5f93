using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelvoDor.Core;

/// <summary>
/// Turns recordings into <see cref="TranscriptionResult"/>. On the business provider the whole file is
/// sent once; when the answer does not name its speakers, each channel of the recording is extracted
/// and transcribed alone, and the turns of both are merged by time. A recording can also be handed
/// over as a job and polled until its transcript is ready.
/// </summary>
public sealed class TranscriptionClient
{
    public TranscriptionClient(TranscriptionSettings settings, AppHttp http,
        AppVersion appVersion, IRecordingAudio audio, IAppLog? log = null, TimeProvider? time = null)
    {
        this.http = http;
        this.appVersion = appVersion;
        this.audio = audio;
        this.log = log ?? NoLog.Instance;
        this.time = time ?? TimeProvider.System;
        Settings = settings;
    }

    /// <summary>What to send and where to send it: the server, the model, the key, the language and
    /// which kind of provider the address is.</summary>
    public TranscriptionSettings Settings { get; }

    private readonly IAppLog log;

    /// <summary>Drives the waits between polls.</summary>
    private readonly TimeProvider time;

    /// <summary>
    /// The wait in seconds before the next poll of a job that has been polled <paramref name="polls"/>
    /// times: ten seconds for the first hundred, thirty until the two-hundredth, then a minute;
    /// <see langword="null"/> once 250 polls are spent and the job is to be given up.
    /// </summary>
    public static double? PollDelay(int polls)
    {
        // The schedule gives 100 × 10 s, then 100 × 30 s, then 50 × 60 s, at least 7,000 seconds
        // in all before poll 250 returns null.
        return (polls < 200 ? polls < 100 ? 10 : 30 : polls < 250 ? 60 : (double?)null);
    }

    private AppHttp http;

    private AppVersion appVersion;

    private IRecordingAudio audio;

    /// <summary>
    /// The transcript of <paramref name="file"/>. On the business provider the file is sent once and
    /// its answer used when it names the speakers; otherwise each channel — the others and myself —
    /// is extracted and transcribed alone, and the turns of both come back ordered by time.
    /// </summary>
    public async Task<TranscriptionResult> TranscribeAsync(string file, CancellationToken cancellation = default)
    {
        // Other providers get an empty object. It has no labelled turns, so FinishAsync always
        // splits the channels for them.
        JsonElement response = (Settings.Provider == AIProvider.Business)
            ? await RequestAsync(file, cancellation).ConfigureAwait(false)
            : JsonRead.EmptyObject;
        return await FinishAsync(response, file, RequestAsync, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands a recording to the server as a job and polls it until the transcript comes back, waiting
    /// as <see cref="PollDelay"/> says, or longer when the server asks for it. A job that fails ends
    /// in <see cref="TranscriptionError"/>; one that is still unanswered when the poll budget is spent
    /// is cancelled on the server before the error is raised.
    /// </summary>
    public async Task<JsonElement> SubmitAndWaitAsync(string file, CancellationToken cancellation = default)
    {
        Job job = await SubmitAsync(file, cancellation).ConfigureAwait(false);
        int polls = 0;
        double? hint = null;
        while (true)
        {
            double? delay = PollDelay(polls);
            if (delay is null)
            {
                // The job is cancelled before the error is raised, so the server stops working on
                // an answer nobody will read.
                await CancelAsync(job.Id).ConfigureAwait(false);
                throw TranscriptionError.Server(504, L.T("Transcription did not finish in time."));
            }
            // The server's hint can only lengthen a wait, never shorten it below the schedule. The
            // hint is replaced after every running poll, so a round without one drops back to the
            // schedule.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(delay.Value, hint ?? 0)), time, cancellation)
                .ConfigureAwait(false);
            polls++;
            switch (await PollAsync(job.Id, cancellation).ConfigureAwait(false))
            {
                case Poll.Done done:
                    return done.Json;
                case Poll.Failed failed:
                    // The poll itself answered 200; the failure belongs to the job.
                    throw TranscriptionError.Server(200, failed.Message);
                case Poll.Running running:
                    hint = running.WaitHint;
                    break;
            }
        }
    }

    /// <summary>
    /// Checks that the configured server and key can be used for transcription.
    /// </summary>
    public Task<string> CheckConnectionAsync(CancellationToken cancellation = default)
    {
        return ConnectionCheck.RunAsync(Settings, AIPurpose.Transcription, http, appVersion, cancellation);
    }

    /// <summary>One round to the endpoint, used by <see cref="TranscribeAsync"/> for the whole file
    /// and, through <see cref="FinishAsync"/>, for each extracted channel.</summary>
    private async Task<JsonElement> RequestAsync(string file, CancellationToken cancellation)
    {
        (int status, JsonElement body) = await UploadAsync(file, "v1/audio/transcriptions", cancellation)
            .ConfigureAwait(false);
        // A 202 from this synchronous endpoint carries no transcript, so it is treated as
        // unreadable.
        return status == 200 ? body : throw TranscriptionError.UnreadableResponse();
    }

    /// <summary>
    /// A transcript from an answer: its labelled turns when it named its speakers — the agent's on my
    /// channel, everyone else's on the other — otherwise the segments of each channel of
    /// <paramref name="file"/>, extracted and transcribed alone through
    /// <paramref name="transcribeMono"/>.
    /// </summary>
    public async Task<TranscriptionResult> FinishAsync(JsonElement response, string file,
        Func<string, CancellationToken, Task<JsonElement>> transcribeMono, CancellationToken cancellation = default)
    {
        if (LabelledTurns(response) is { } labelled)
        {
            return new TranscriptionResult(Coalesced(WithNearestSpeaker(labelled)), Language(response));
        }
        var turns = new List<TranscriptionResult.Turn>();
        string? language = Language(response);
        // Them is channel 0 and Me is channel 1. OrderBy is stable, so turns that start at the
        // same moment keep Them before Me.
        foreach (TranscriptChannel channel in new[] { TranscriptChannel.Them, TranscriptChannel.Me })
        {
            string track = ExtractChannel(channel == TranscriptChannel.Them ? 0 : 1, file);
            try
            {
                JsonElement reply = await transcribeMono(track, cancellation).ConfigureAwait(false);
                // The first language found wins: the whole-file answer's, then the Them channel's,
                // then the Me channel's.
                language ??= Language(reply);
                turns.AddRange(Segments(reply, channel));
            }
            finally
            {
                // The extracted track is removed even when transcription throws or is cancelled.
                TryDelete(track);
            }
        }
        return new TranscriptionResult(
            Coalesced(turns.OrderBy(turn => turn.Start).ToList()),
            language);
    }

    /// <summary>Hands a recording to the server and gets its job back — no waiting:
    /// <see cref="SubmitAndWaitAsync"/> adds that.</summary>
    public async Task<Job> SubmitAsync(string file, CancellationToken cancellation = default)
    {
        (int status, JsonElement body) = await UploadAsync(file, "v1/audio/transcriptions/jobs",
            cancellation).ConfigureAwait(false);
        // Only a 202 with a non-empty id counts as a job. A 200 here is unreadable too.
        return status == 202
            && JsonRead.Str(body, "id") is { Length: > 0 } id
            ? new Job(id)
            : throw TranscriptionError.UnreadableResponse();
    }

    /// <summary>Asks how the job started with <paramref name="jobID"/> is getting on — one round of
    /// the endpoint.</summary>
    /// <remarks>
    /// The endpoint answers 202 while the job runs, 200 once it is over and 404 for an unknown one; a
    /// failed job is read out of the 200. A timeout or a server error counts as still running, and a
    /// 429 as running with the wait the server asked for.
    /// </remarks>
    public async Task<Poll> PollAsync(string jobID, CancellationToken cancellation = default)
    {
        Uri? url = ServerAddress.Endpoint("v1/audio/transcriptions/jobs/" + jobID, Settings.Server);
        if (url is null)
        {
            throw TranscriptionError.BadServerURL();
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        RequestAuthorization.Authorize(request, Settings.ApiKey, Settings.Provider, appVersion);
        HttpReply reply = await http.SendAsync(request, timeout: TimeSpan.FromSeconds(60),
            cancellation: cancellation).ConfigureAwait(false);
        JsonElement? json = JsonRead.Object(reply.Body);
        switch (reply.Status)
        {
            case 202:
                {
                    return new Poll.Running(json is JsonElement body ? JsonRead.Num(body, "poll_interval") : null);
                }
            // This guarded case must come before the plain 200 below. A finished answer whose body
            // is not a JSON object is then treated as still running.
            case 200
                when json is JsonElement value:
                {
                    return (JsonRead.Str(value, "status") == "failed")
                        ? new Poll.Failed((JsonRead.Obj(value, "error") is JsonElement error
                            ? JsonRead.Str(error, "message")
                            : null) ?? L.T("Transcription failed. Please try again."))
                        : new Poll.Done(value);
                }
            case 200:
                {
                    return new Poll.Running(null);
                }
            case 404:
                return new Poll.Failed(L.T("The transcription job is no longer available. Try again."));
            case 408:
            case >= 500 and <= 599:
                {
                    log.Write(string.Create(CultureInfo.InvariantCulture,
                        $"job {jobID} poll answered {reply.Status}, trying again"));
                    return new Poll.Running(null);
                }
            case 429:
                {
                    string? retryAfter = reply.Header("Retry-After");
                    // A Retry-After that is missing or not read as a number falls back to 15
                    // seconds.
                    return new Poll.Running((retryAfter is null ? null : Strings.Number(retryAfter)) ?? 15);
                }
            default:
                // Any other status, such as a refused key, ends the polling at once instead of
                // counting as running.
                throw Refusal(reply, json);
        }
    }

    /// <summary>Tells the server the job's answer is no longer wanted. Best effort: a missing server
    /// address or a failed request is ignored.</summary>
    public async Task CancelAsync(string jobID)
    {
        Uri? url = ServerAddress.Endpoint("v1/audio/transcriptions/jobs/" + jobID, Settings.Server);
        if (url is null)
        {
            return;
        }
        using var request = new HttpRequestMessage(HttpMethod.Delete, url);
        RequestAuthorization.Authorize(request, Settings.ApiKey, Settings.Provider, appVersion);
        try
        {
            _ = await http.SendAsync(request, timeout: TimeSpan.FromSeconds(20)).ConfigureAwait(false);
        }
        catch (HttpRequestException) // Nothing to do with it beyond getting out of the way.
        {
        }
    }

    /// <summary>A transcription submitted and not yet answered, by the server's reckoning — just its
    /// id, for <see cref="SubmitAndWaitAsync"/> to hand to <see cref="PollAsync"/>.</summary>
    public sealed record Job(string Id);

    /// <summary>Where a job's round left it.</summary>
    public abstract record Poll
    {
        private Poll()
        {
        }

        /// <summary>Still transcribing; <paramref name="WaitHint"/> is the server's own idea of how long
        /// from now is a good time to ask again, when it offered one.</summary>
        public sealed record Running(double? WaitHint) : Poll;

        /// <summary>The finished transcript — the whole of the server's answer.</summary>
        public sealed record Done(JsonElement Json) : Poll;

        /// <summary>A failure the answer carried, ended with.</summary>
        public sealed record Failed(string Message) : Poll;
    }

    /// <summary>
    /// One request's body: the form fields, then the recording streamed from disk, then the closing
    /// boundary — the recording is never read into memory as a whole.
    /// </summary>
    private sealed class MultipartUpload : HttpContent
    {
        public MultipartUpload(string boundary, IReadOnlyDictionary<string, string> fields, string file)
        {
            var head = new StringBuilder();
            // Ordinal ordering makes the same fields always produce the same head.
            foreach ((string name, string value) in fields.OrderBy(field => field.Key, StringComparer.Ordinal))
            {
                head.Append($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\n\r\n{value}\r\n");
            }
            // Only the extension of the local file goes out; a file without one is sent as
            // "audio.".
            head.Append($"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"audio."
                + $"{Path.GetExtension(file).TrimStart('.')}\"\r\n");
            head.Append("Content-Type: application/octet-stream\r\n\r\n");
            this.head = Encoding.UTF8.GetBytes(head.ToString());
            tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            this.file = file;
            // The length is taken here, not at send time, so the file must not change size between
            // building the body and sending it.
            fileLength = new FileInfo(file).Length;
            // The header is added without validation so the boundary parameter goes out exactly as
            // written into the body.
            _ = Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        {
            await stream.WriteAsync(head).ConfigureAwait(false);
            await using (var input = new FileStream(
                file,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                useAsync: true))
            {
                await input.CopyToAsync(stream, 1024 * 1024).ConfigureAwait(false);
            }
            await stream.WriteAsync(tail).ConfigureAwait(false);
        }

        protected override bool TryComputeLength(out long length)
        {
            // The declared length must equal what SerializeToStreamAsync writes: head, file, then
            // tail, in that order. The tail is always 53 bytes: 4 + "pelvodor-" (9) + 36 GUID
            // characters + 4. So a 300-byte head and a 1,000,000-byte file give 1,000,353.
            length = head.Length + fileLength + tail.Length;
            return true;
        }

        private readonly byte[] head;

        private readonly byte[] tail;

        private readonly string file;

        private readonly long fileLength;
    }

    /// <summary>The turns of an answer that named its speakers — from "dialogue", or else
    /// "segments" — or <see langword="null"/> when it did not and the transcript is to be taken
    /// channel by channel. The agent's turns are mine; every "speaker_N" is numbered in order of
    /// first appearance.</summary>
    private static List<TranscriptionResult.Turn>? LabelledTurns(JsonElement response)
    {
        foreach (string key in new[] { "dialogue", "segments" })
        {
            if (JsonRead.Objs(response, key) is { Count: > 0 } turns
                && turns.All(item => JsonRead.Str(item, "speaker") is not null))
            {
                var renumbered = new Dictionary<string, int>();
                var result = new List<TranscriptionResult.Turn>();
                foreach (JsonElement item in turns)
                {
                    string speaker = Strings.Lowercased(JsonRead.Str(item, "speaker") ?? "");
                    // Matching is case-insensitive, so "Agent" and "AGENT" are mine too.
                    if (speaker == "agent")
                    {
                        if (Turn(item, TranscriptChannel.Me) is { } turn)
                        {
                            result.Add(turn);
                        }
                    }
                    else if (Turn(item, TranscriptChannel.Them) is { } other)
                    {
                        if (speaker.StartsWith("speaker_", StringComparison.Ordinal))
                        {
                            // Labels are numbered by first appearance: speaker_3, speaker_1,
                            // speaker_3 become 0, 1, 0. Labels not starting with "speaker_" get no
                            // number here.
                            int number = renumbered.GetValueOrDefault(speaker, renumbered.Count);
                            renumbered[speaker] = number;
                            other = other with { Speaker = number };
                        }
                        result.Add(other);
                    }
                }
                return result;
            }
        }
        return null;
    }

    private static List<TranscriptionResult.Turn> WithNearestSpeaker(List<TranscriptionResult.Turn> turns)
    {
        List<TranscriptionResult.Turn> known = turns.Where(turn => turn.Channel == TranscriptChannel.Them && turn.Speaker is not null).ToList();
        // With no numbered turn on the other side there is no speaker to borrow, so the list comes
        // back as it was.
        if (known.Count == 0)
        {
            return turns;
        }
        return turns
            .Select(turn => turn.Channel == TranscriptChannel.Me || turn.Speaker is not null
                ? turn
                : turn with { Speaker = known.MinBy(other => Gap(other, turn))?.Speaker })
            .ToList();
    }

    /// <summary>How far apart two turns are: zero once the two spans touch or overlap, the time
    /// between the end of one and the beginning of the other otherwise.</summary>
    private static double Gap(TranscriptionResult.Turn first, TranscriptionResult.Turn second)
    {
        // Example: 1.0–2.0 and 3.5–4.0 are 1.5 apart, and 1.0–3.0 and 2.0–4.0 are 0 apart.
        return Math.Max(0, Math.Max(first.Start, second.Start) - Math.Min(first.End, second.End));
    }

    private static IEnumerable<TranscriptionResult.Turn> Segments(JsonElement response, TranscriptChannel channel)
    {
        //
        // Segments the endpoint judged likely to be silence are left out.
        //
        if (JsonRead.Objs(response, "segments") is { Count: > 0 } segments)
        {
            return segments
                .Where(item => (JsonRead.Num(item, "no_speech_prob") ?? 0) < 0.8)
                .Select(item => Turn(item, channel))
                .OfType<TranscriptionResult.Turn>();
        }
        // Without segments, the whole text becomes one turn from 0 to the duration, or 0 to 0 when
        // no duration is given.
        string text = (JsonRead.Str(response, "text") ?? "").Trim();
        double end = JsonRead.Num(response, "duration") ?? 0;
        return text.Length == 0
            ? Array.Empty<TranscriptionResult.Turn>()
            : new[] { new TranscriptionResult.Turn(channel, 0, end, text) };
    }

    /// <summary>Joins consecutive turns of the same channel and speaker that follow each other within
    /// a second and a half and together stay below 400 characters.</summary>
    private static List<TranscriptionResult.Turn> Coalesced(List<TranscriptionResult.Turn> turns)
    {
        var merged = new List<TranscriptionResult.Turn>();
        foreach (TranscriptionResult.Turn turn in turns)
        {
            if (merged.Count > 0)
            {
                TranscriptionResult.Turn last = merged[^1];
                // Coalescing looks only at the last merged turn, so the input must already be
                // ordered by start. A 1.5 s gap still merges: an end of 4.0 joins a start of 5.5
                // but not 5.6. Texts of 250 + 149 characters merge, but 250 + 150 do not. Speakers
                // that are both null count as equal.
                if (last.Channel == turn.Channel
                    && last.Speaker == turn.Speaker
                    && turn.Start - last.End <= 1.5
                    && Strings.CharacterCount(last.Text) + Strings.CharacterCount(turn.Text) < 400)
                {
                    // A turn can lie inside the previous one, so the later of the two ends is
                    // kept.
                    merged[^1] = last with { End = Math.Max(last.End, turn.End), Text = last.Text + " " + turn.Text };
                    continue;
                }
            }
            merged.Add(turn);
        }
        return merged;
    }

    private static TranscriptionResult.Turn? Turn(JsonElement item, TranscriptChannel channel)
    {
        string text = (JsonRead.Str(item, "text") ?? "").Trim();
        if (text.Length == 0)
        {
            return null;
        }
        // A missing start counts as 0, and a missing end gives a turn of zero length at its start.
        double start = JsonRead.Num(item, "start") ?? 0;
        return new TranscriptionResult.Turn(channel, start, JsonRead.Num(item, "end") ?? start, text);
    }

    /// <summary>
    /// One upload through the shared transport. Accepted answers come back as a body to read; any
    /// other is met by <see cref="Refusal"/>.
    /// </summary>
    private async Task<(int Status, JsonElement Body)> UploadAsync(string file, string path,
        CancellationToken cancellation)
    {
        Uri? url = ServerAddress.Endpoint(path, Settings.Server);
        if (url is null)
        {
            throw TranscriptionError.BadServerURL();
        }
        var fields = new Dictionary<string, string>
        {
            ["model"] = Settings.Model,
            ["response_format"] = "verbose_json",
            ["timestamp_granularities[]"] = "segment",
        };
        // With no language set the field is left out entirely.
        if (Settings.Language.Length > 0)
        {
            fields["language"] = Settings.Language;
        }
        // "pelvodor-" plus an upper-case GUID is 45 characters, within the 70 that multipart
        // boundaries allow.
        string boundary = "pelvodor-" + Guid.NewGuid().ToString().ToUpperInvariant();
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new MultipartUpload(boundary, fields, file),
        };
        RequestAuthorization.Authorize(request, Settings.ApiKey, Settings.Provider, appVersion);
        // Uploads of whole recordings get an hour; a poll gets 60 s and a cancel 20 s.
        HttpReply reply = await http.SendAsync(request, timeout: TimeSpan.FromHours(1),
            cancellation: cancellation).ConfigureAwait(false);
        JsonElement? json = JsonRead.Object(reply.Body);
        switch (reply.Status)
        {
            // The guarded case must come first, so an accepted reply without a JSON object falls
            // to the unreadable error.
            case 200 or 202
                when json is JsonElement value:
                {
                    return (reply.Status, value);
                }
            case 200 or 202:
                throw TranscriptionError.UnreadableResponse();
            default:
                throw Refusal(reply, json);
        }
    }

    private TranscriptionError Refusal(HttpReply reply, JsonElement? json)
    {
        JsonElement? error = json is JsonElement value ? JsonRead.Obj(value, "error") : null;
        // The error's own message is preferred. Otherwise the first 300 characters of the body are
        // shown.
        string telling = (error is JsonElement item ? JsonRead.Str(item, "message") : null)
            ?? JsonRead.TextPrefix(reply.Body, 300);
        // An ended trial is checked first and returned without being noted as a refusal.
        if (Settings.Provider.EndsTrial(reply.Status, error))
        {
            return TranscriptionError.TrialEnded(telling);
        }
        appVersion.NoteRefusal(reply.Status);
        return TranscriptionError.Server(reply.Status, telling);
    }

    /// <summary>What a reply named, when it named one.</summary>
    private static string? Language(JsonElement response)
    {
        return JsonRead.Str(response, "language") is { Length: > 0 } language ? language : null;
    }

    /// <summary>
    /// Channel <paramref name="index"/> of the stereo file at <paramref name="file"/>, written to a
    /// file of its own by the audio module. Whatever the module fails with reaches the caller as
    /// <see cref="TranscriptionError"/>.
    /// </summary>
    private string ExtractChannel(int index, string file)
    {
        try
        {
            return audio.ExtractChannel(index, file);
        }
        catch (TranscriptionError)
        {
            throw;
        }
#pragma warning disable CA1031 // Everything the audio module could meet goes to the user the same way.
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw TranscriptionError.Unsplittable(error.Message);
        }
#pragma warning restore CA1031
    }

    /// <summary>Removes an extracted channel file — leaving it behind would grow the caller's folder
    /// with every transcription.</summary>
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException) // Another process holding it.
        {
        }
        catch (UnauthorizedAccessException) // No right now.
        {
        }
    }
}
