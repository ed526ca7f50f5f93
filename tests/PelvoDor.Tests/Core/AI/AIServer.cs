using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelvoDor.Audio;

namespace PelvoDor.Tests.Core.AI;

// The user's own speech and chat servers and the hosted service's transcription jobs, answering from what each
// request carries: a turn wherever the uploaded audio is loud, a summary built from the transcript in the prompt.
// AppHttp is handed this handler, so nothing leaves the process.
public sealed class AIServer(string folder) : HttpMessageHandler
{
    public const string Speech = "http://127.0.0.1:8000/v1", Chat = "http://127.0.0.1:9000/v1";
    public static readonly Uri Hosted = new("http://127.0.0.1:8111/");
    static readonly string[] Names = ["Anna", "Boris"];

    public sealed record Seen(string Method, string Path, string? Key, JsonElement Body);

    public string? Key;            // the only key taken; null takes any
    public string? Refused;        // a request member the chat server refuses with 400
    public int? GarbledFrom;       // requests from this one on get a body no client can read
    public bool Hold;              // jobs keep running
    public readonly List<Seen> Requests = [];
    readonly Dictionary<string, (string File, int Polls)> jobs = [];

    public int Count(string path) { lock (Requests) return Requests.Count(seen => seen.Path == path); }

    // A job the server holds, as if the file had been submitted.
    public string Submit(string file)
    {
        var id = $"job-{jobs.Count + 1}";
        jobs[id] = (file, 0);
        return id;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var path = request.RequestUri!.AbsolutePath.Trim('/');
        var bytes = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellation);
        var body = request.Content?.Headers.ContentType?.MediaType == "application/json" ? JsonDocument.Parse(bytes).RootElement : default;
        var key = request.Headers.Authorization?.Parameter
            ?? (request.Headers.TryGetValues("x-api-key", out var keys) ? keys.First() : null);
        int count;
        lock (Requests)
        {
            Requests.Add(new(request.Method.Method, path, key, body));
            count = Requests.Count;
        }
        if (Key is not null && key != Key) return Json(401, new { error = new { message = "Incorrect API key provided." } });
        if (count >= GarbledFrom) return new(HttpStatusCode.OK) { Content = new StringContent("<html>502 Bad Gateway</html>") };
        lock (jobs)
            return (request.Method.Method, path) switch
            {
                ("GET", "v1/models") => Json(200, new { data = new[] { "whisper-1", "qwen-chat", "text-embedding-3" }.Select(id => new { id }) }),
                ("POST", "v1/audio/transcriptions") => Json(200, Transcript(Upload(bytes, request))),
                ("POST", "v1/audio/transcriptions/jobs") => Json(202, new { id = Submit(Upload(bytes, request)) }),
                ("GET", _) when Job(path) is { } id => Poll(id),
                ("DELETE", _) when Job(path) is { } id && jobs.Remove(id) => Json(200, new { id, status = "cancelled" }),
                ("POST", "v1/chat/completions" or "v1/messages") when Refused is { } name && body.TryGetProperty(name, out _) =>
                    Json(400, new { error = new { message = $"Unsupported parameter: '{name}'." } }),
                ("POST", "v1/chat/completions") => Json(200, new { choices = new[] { new {
                    message = new { role = "assistant", content = Summary(body.GetProperty("messages")[0].GetProperty("content").GetString()!,
                        body.GetProperty("messages")[1].GetProperty("content").GetString()!) }, finish_reason = "stop" } } }),
                ("POST", "v1/messages") => Json(200, new { content = new[] { new { type = "text", text = Summary(body.GetProperty("system").GetString()!,
                    body.GetProperty("messages")[0].GetProperty("content").GetString()!) } }, stop_reason = "end_turn" }),
                _ => Json(404, new { error = new { message = "Not found." } }),
            };
    }

    string? Job(string path) => path.StartsWith("v1/audio/transcriptions/jobs/") && jobs.ContainsKey(path[29..]) ? path[29..] : null;

    // Running at first and while held; then each loud stretch of the right channel is the agent (the user),
    // and each on the left another voice.
    HttpResponseMessage Poll(string id)
    {
        var (file, polls) = jobs[id];
        jobs[id] = (file, polls + 1);
        if (Hold || polls == 0) return Json(202, new { status = "running", poll_interval = 0.5 });
        var loud = Loud(file);
        var dialogue = loud[1].Select(span => (Speaker: "agent", Span: span))
            .Concat(loud[0].Select((span, index) => (Speaker: $"speaker_{5 - index}", Span: span)))
            .OrderBy(turn => turn.Span.Start)
            .Select(turn => new { speaker = turn.Speaker, start = turn.Span.Start, end = turn.Span.End, text = Words(turn.Span) });
        return Json(200, new { status = "completed", language = "en", dialogue });
    }

    static object Transcript(string file) => new
    {
        language = "en",
        segments = Loud(file)[0].Select(span => new { start = span.Start, end = span.End, text = Words(span), no_speech_prob = 0.01 }),
    };

    static string Words((double Start, double End) span) => FormattableString.Invariant($"Words from {span.Start:0.0} s.");

    // A summary of the transcript in the prompt: its turns counted, its first words quoted, the other voices named
    // in order of appearance, and a follow-up call on the first day the prompt lists after the call.
    static string Summary(string instructions, string transcript)
    {
        var lines = transcript.Split('\n').Skip(1).ToList();
        var voices = lines.Select(line => Regex.Match(line, @"\] ([^:]+):").Groups[1].Value).Distinct().Where(label => label is not ("Me" or "Them"));
        var day = Regex.Match(instructions, @"The days after it: \w+ (\d{4}-\d\d-\d\d)").Groups[1].Value;
        return "```json\n" + JsonSerializer.Serialize(new
        {
            topic = "Project check-in",
            headline = $"A call of {lines.Count} turns.",
            summary = $"It opened with: {lines[0][(lines[0].IndexOf(": ") + 2)..]}",
            decisions = new[] { new { text = "Keep the weekly call", proposed_by = "them", agreed_by = "both", at = "0:04" } },
            actions = new[] { new { text = $"Send notes on {lines.Count} turns", owner = "you" } },
            tags = new[] { "Work" },
            agreements = new[] { new { title = "Follow-up call", kind = "meeting", owner = "both", date = day,
                weekday = DateTime.Parse(day).DayOfWeek.ToString(), time = "10:00", duration_minutes = 30 } },
            speakers = voices.Select((_, index) => index).ToDictionary(index => $"Speaker {index + 1}", index => Names[index]),
        }) + "\n```";
    }

    // The uploaded file of a multipart body, kept in the server's folder.
    string Upload(byte[] body, HttpRequestMessage request)
    {
        var boundary = request.Content!.Headers.ContentType!.Parameters.Single(parameter => parameter.Name == "boundary").Value!;
        var part = Encoding.Latin1.GetString(body).Split("--" + boundary).Single(part => part.Contains("name=\"file\""));
        var file = Path.Combine(folder, $"{Guid.NewGuid():N}.ogg");
        File.WriteAllBytes(file, Encoding.Latin1.GetBytes(part[(part.IndexOf("\r\n\r\n") + 4)..^2]));
        return file;
    }

    // Where each channel of an Ogg Opus file is loud, in tenths of a second.
    static List<(double Start, double End)>[] Loud(string file)
    {
        List<float>[] channels = [];
        OggOpusDecoder.Decode(file, (samples, frames) =>
        {
            var count = samples.Length / frames;
            if (channels.Length == 0) channels = [.. Enumerable.Range(0, count).Select(_ => new List<float>())];
            for (var i = 0; i < samples.Length; i++) channels[i % count].Add(samples[i]);
        });
        return [.. channels.Select(samples =>
        {
            List<(double Start, double End)> spans = [];
            for (var block = 0; block * 4800 < samples.Count; block++)
            {
                if (!samples.GetRange(block * 4800, Math.Min(4800, samples.Count - block * 4800)).Any(sample => Math.Abs(sample) > 0.05))
                    continue;
                if (spans.Count > 0 && spans[^1].End == block / 10.0) spans[^1] = (spans[^1].Start, (block + 1) / 10.0);
                else spans.Add((block / 10.0, (block + 1) / 10.0));
            }
            return spans;
        })];
    }

    static HttpResponseMessage Json(int status, object value) =>
        new((HttpStatusCode)status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}
