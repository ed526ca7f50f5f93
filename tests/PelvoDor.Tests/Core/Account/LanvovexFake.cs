/*
 * Each request is read, with its body parsed only when it is JSON, answered by Answer under one
 * lock, and logged in Requests with its status, so tests can count and inspect calls afterwards.
 * Answer routes on method and path and identifies the caller by bearer token, where an account
 * token maps to an email and a trial token to its Trial, and by the X-Device-ID header. Public
 * fields let a test shape the replies beforehand, while Credit and EndTrials change the state
 * between calls. The counter next keeps every issued id and token distinct.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace PelvoDor.Tests.Core.Account;

// The Lanvovex server as the account, trial, messages and updates speak to it, answering each request from
// what the request says. Nothing is reached over the network: AppHttp is handed this handler. A device has
// no trial and an account no balance unless a test's own call gives it one.
public sealed class LanvovexFake : HttpMessageHandler
{
    /// <summary>
    /// Links in replies are built on this base, so tests compare them against it.
    /// </summary>
    public static readonly Uri Address = new("http://127.0.0.1:8111/");

    /// <summary>
    /// Headers keeps every request header, keyed case-insensitively; Status is the code of the
    /// reply that was sent.
    /// </summary>
    public sealed record Seen(string Method, string Path, IReadOnlyDictionary<string, string> Headers, int Status);

    /// <summary>
    /// Used counts accepted jobs; once Ended is set, job submission is refused with 402.
    /// </summary>
    sealed class Trial { public int Used; public bool Ended; }
    /// <summary>
    /// Balance gates job submission; Device is the device of the last completed sign-in and blocks
    /// trials there; Friends holds masked emails of those who registered with Code.
    /// </summary>
    sealed class Member { public required string Code; public double Balance; public string? Device; public List<string> Friends = []; }
    /// <summary>
    /// Polls counts poll requests, so sign-in completes only after PollsBeforeClick of them.
    /// </summary>
    sealed class Registration { public required string Email, Secret, Code; public string? Device; public int Polls; }

    /// <summary>
    /// Read both by the config reply and by trial start, which refuses when it is false.
    /// </summary>
    public bool OffersTrial;
    /// <summary>
    /// Makes trial start answer 429 before any other check.
    /// </summary>
    public bool Busy;
    public string Terms = "1";
    /// <summary>
    /// After the next config read this replaces Terms, so a client that read the config once then
    /// holds an outdated version.
    /// </summary>
    public string? NextTerms;
    /// <summary>
    /// Requests whose X-App-Build is below this are refused with 426 on every path.
    /// </summary>
    public int MinimumBuild;
    /// <summary>
    /// With the default 2, the first two polls answer 202 and the third returns the token.
    /// </summary>
    public int PollsBeforeClick = 2;
    public readonly List<Seen> Requests = [];
    public readonly List<(long Id, DateTimeOffset Published)> Messages = [];
    public byte[]? Installer, Signature;
    /// <summary>
    /// When set, these bytes are downloaded while the release reply still gives the length and hash
    /// of Installer.
    /// </summary>
    public byte[]? Served;

    /// <summary>
    /// Keyed by trial token.
    /// </summary>
    readonly Dictionary<string, Trial> trials = [];
    /// <summary>
    /// Devices that ever got a trial; kept across reinstalls, since only the device id is checked.
    /// </summary>
    readonly HashSet<string> trialDevices = [];
    readonly Dictionary<string, Member> members = [];
    /// <summary>
    /// Account token to email; a sign-in adds a token and leaves earlier ones in place.
    /// </summary>
    readonly Dictionary<string, string> tokens = [];
    readonly Dictionary<string, Registration> registrations = [];
    /// <summary>
    /// Guards all state including Requests, for requests sent concurrently.
    /// </summary>
    readonly Lock gate = new();
    int next;

    /// <summary>
    /// The indexer throws for an email that never signed in.
    /// </summary>
    public void Credit(string email, double amount) { lock (gate) members[email].Balance += amount; }
    public void EndTrials() { lock (gate) foreach (var trial in trials.Values) trial.Ended = true; }
    public bool Knows(string email) { lock (gate) return members.ContainsKey(email); }
    /// <summary>
    /// Compares the trimmed path only; the query is not part of it.
    /// </summary>
    public int Count(string path) { lock (gate) return Requests.Count(seen => seen.Path == path); }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var content = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellation);
        // Any other content type leaves body as default, so routes that read it rely on the client
        // sending JSON.
        var body = request.Content?.Headers.ContentType?.MediaType == "application/json"
            ? JsonDocument.Parse(content).RootElement : default;
        // A header with several values becomes one string joined by ", ".
        var headers = request.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
        // Trimming gives paths such as "v1/trial", the form used by the routes and in Requests.
        var path = request.RequestUri!.AbsolutePath.Trim('/');
        HttpResponseMessage response;
        // Answering and logging share the lock, so Requests is in answering order and state
        // changes do not interleave.
        lock (gate)
        {
            response = Answer(request.Method.Method, path, HttpUtility.ParseQueryString(request.RequestUri.Query),
                request.Headers.Authorization?.Parameter, headers, body);
            Requests.Add(new(request.Method.Method, path, headers, (int)response.StatusCode));
        }
        return response;
    }

    HttpResponseMessage Answer(string method, string path, System.Collections.Specialized.NameValueCollection query,
        string? bearer, Dictionary<string, string> headers, JsonElement body)
    {
        var device = headers.GetValueOrDefault("X-Device-ID");
        // An unknown or missing bearer leaves both email and trial null, so only routes needing
        // neither can match.
        var email = bearer is null ? null : tokens.GetValueOrDefault(bearer);
        var trial = bearer is null ? null : trials.GetValueOrDefault(bearer);
        // Checked before routing, so an outdated build is refused even where no token is needed.
        if (headers.GetValueOrDefault("X-App-Build") is { } build && long.Parse(build) < MinimumBuild)
            return Refuse(426, "update_required");
        switch (method, path)
        {
            case ("GET", "v1/auth/config"):
                var terms = Terms;
                // The current terms are returned and then advanced. Example: Terms "1" and
                // NextTerms "2" return "1" once; a trial started with "1" then gets 409, and the
                // next read returns "2".
                if (NextTerms is { } newer) (Terms, NextTerms) = (newer, null);
                return Json(200, new
                {
                    tos_version = terms,
                    trial = new { available = OffersTrial, calls = 3, audio_seconds = 10800 },
                    referral = new { terms_version = "r1", terms_url = Address + "referral-terms", reward_d = 5 },
                });
            case ("POST", "v1/trial"):
                if (Busy) return Refuse(429, "too_many_requests");
                if (device is null) return Refuse(400, "device_required");
                // An account on this device is checked before an earlier trial, so such a device
                // reports has_account.
                if (members.Values.Any(member => member.Device == device)) return Refuse(403, "has_account");
                if (trialDevices.Contains(device)) return Refuse(403, "trial_used");
                if (!OffersTrial) return Refuse(403, "trial_unavailable");
                if (body.GetProperty("tos_version").GetString() != Terms) return Refuse(409, "tos_outdated");
                var granted = "trial-" + ++next;
                trials[granted] = new();
                // The device is marked at grant time, so any later start from it, even with fresh
                // local stores, gets trial_used.
                trialDevices.Add(device);
                return Json(201, new { api_token = granted, trial = TrialJson(trials[granted]) });
            // A bearer is either a trial or an account token, so the two account routes never
            // compete.
            case ("GET", "v1/account") when trial is not null:
                return Json(200, new { trial = TrialJson(trial) });
            case ("GET", "v1/account") when email is not null:
                var balance = members[email].Balance;
                return Json(200, new
                {
                    email, free_d = balance, daily_free_d = 0, referral_d = 0, tier = balance > 0 ? "free" : null,
                    resets_at = DateTimeOffset.UtcNow.AddHours(6).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                });
            case ("DELETE", "v1/account") when email is not null:
                members.Remove(email);
                // Every token of the email is dropped, so other signed-in copies lose access as
                // well.
                foreach (var token in tokens.Where(pair => pair.Value == email).ToList()) tokens.Remove(token.Key);
                return new(HttpStatusCode.NoContent);
            case ("GET", "v1/models") when email is not null || trial is not null:
                return Json(200, new { data = new[] { new { id = "whisper-fake", kind = "transcription" } } });
            case ("POST", "v1/auth/registrations"):
                var id = "reg-" + ++next;
                // The device header and the referral code are kept until the sign-in completes.
                registrations[id] = new Registration
                {
                    Email = body.GetProperty("email").GetString()!, Secret = "secret-" + id, Device = device,
                    Code = body.GetProperty("referral_code").GetString()!,
                };
                // The small interval keeps the client's polling short.
                return Json(201, new
                {
                    id, poll_secret = "secret-" + id, interval = 0.01,
                    expires_at = DateTimeOffset.UtcNow.AddMinutes(10).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                });
            case ("POST", _) when path.StartsWith("v1/auth/registrations/") && path.EndsWith("/poll"):
                // For v1/auth/registrations/{id}/poll, segment 3 is the id; the bearer must be
                // that registration's poll secret.
                var waiting = registrations.GetValueOrDefault(path.Split('/')[3]);
                if (waiting is null || bearer != waiting.Secret) return Refuse(401, "unauthorized");
                if (++waiting.Polls <= PollsBeforeClick) return Json(202, new { });
                string? referral = null;
                // A member is created, and an inviter credited, only on the first sign-in of an
                // email; a repeat sign-in keeps the code and balance.
                if (!members.ContainsKey(waiting.Email))
                {
                    members[waiting.Email] = new Member { Code = "CODE" + ++next };
                    if (members.Values.FirstOrDefault(member => member.Code == waiting.Code) is { } inviter)
                    {
                        // The friend is shown as the first letter plus "***", for example b***.
                        inviter.Friends.Add(waiting.Email[..1] + "***");
                        referral = "pending";
                    }
                }
                // The latest sign-in's device is recorded, so that device is refused a trial
                // afterwards.
                members[waiting.Email].Device = waiting.Device;
                var issued = "account-" + ++next;
                tokens[issued] = waiting.Email;
                return Json(200, new { api_token = issued, email = waiting.Email, referral });
            case ("GET", "v1/referral") when email is not null:
                var code = members[email].Code;
                return Json(200, new
                {
                    agreed = false, terms_version = "r1", reward_d = 5, max_per_year = 20, code,
                    link = Address + "r/" + code,
                    referrals = members[email].Friends.Select(friend => new
                    {
                        friend, status = "pending", created_at = "2026-01-02T03:04:05Z",
                    }),
                });
            case ("DELETE", "v1/auth/token") when email is not null:
                // Sign-out removes only the token used, leaving other tokens of the account valid.
                tokens.Remove(bearer!);
                return new(HttpStatusCode.NoContent);
            case ("GET", "v1/messages"):
                // The ETag is built from the count and the highest id; an empty list gives "0-0",
                // and adding a message changes it.
                var etag = $"\"{Messages.Count}-{Messages.Select(message => message.Id).DefaultIfEmpty().Max()}\"";
                if (headers.GetValueOrDefault("If-None-Match") == etag) return new(HttpStatusCode.NotModified);
                var list = Json(200, new
                {
                    messages = Messages.Select(message => new
                    {
                        id = message.Id, title = $"News {message.Id}", summary = "In short", html = "<p>News</p>",
                        published_at = message.Published.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                        updated_at = message.Published.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                    }),
                });
                list.Headers.TryAddWithoutValidation("ETag", etag);
                return list;
            case ("GET", "v1/app/latest"):
                // Only a Windows x64 request gets a release; anything else gets 404.
                if (Installer is null || query["platform"] != "windows" || query["arch"] != "x64")
                    return Refuse(404, "not_found");
                // Length and hash are computed from Installer, and the signature is whatever the
                // test set, so each can be made to disagree with the served bytes.
                return Json(200, new
                {
                    version = "2.0.9", build = 413, download_url = Address + "downloads/setup.exe",
                    length = Installer.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(Installer)),
                    ed_signature = Convert.ToBase64String(Signature!), critical = false, arch = "x64",
                });
            case ("GET", "downloads/setup.exe") when Installer is not null:
                return new(HttpStatusCode.OK) { Content = new ByteArrayContent(Served ?? Installer) };
            case ("POST", "v1/audio/transcriptions/jobs") when trial is not null || email is not null:
                // An ended trial gets 402 trial_ended and an account with no balance 402
                // insufficient_credit; only accepted jobs add to Used.
                if (trial is { Ended: true }) return Refuse(402, "trial_ended");
                if (email is not null && members[email].Balance <= 0) return Refuse(402, "insufficient_credit");
                if (trial is not null) trial.Used++;
                return Json(202, new { id = "job-" + ++next });
        }
        // Any unmatched request gets 401 when a bearer was sent and 404 when none was.
        return Refuse(bearer is null ? 404 : 401, "unknown");
    }

    /// <summary>
    /// Calls are fixed at 3 and no audio time is ever counted as used.
    /// </summary>
    static object TrialJson(Trial trial) =>
        new { calls = 3, calls_used = trial.Used, audio_seconds = 10800, audio_seconds_used = 0, ended = trial.Ended };

    /// <summary>
    /// The message is "Refused: " plus the code, which tests expect the app to pass on unchanged.
    /// </summary>
    static HttpResponseMessage Refuse(int status, string code) =>
        Json(status, new { error = new { code, message = "Refused: " + code } });

    static HttpResponseMessage Json(int status, object value) => new((HttpStatusCode)status)
    {
        Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json"),
    };
}
