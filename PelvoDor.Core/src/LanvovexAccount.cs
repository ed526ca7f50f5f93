using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelvoDor.Core;

public sealed partial class LanvovexAccount
{
    /// <summary>
    /// Settings keys. Renaming one loses what earlier runs stored under it.
    /// </summary>
    public const string EmailKey = "lanvovexEmail";
    public const string TrialKey = "lanvovexTrial";
    public const string TrialCallChosenKey = "lanvovexTrialCallChosen";
    public const string TrialClosedKey = "lanvovexTrialClosed";

    /// <summary>
    /// Guards the fields below. Settings and the secret store are written outside it.
    /// </summary>
    private readonly Lock gate = new();
    private readonly AppHttp http;
    private readonly AppVersion appVersion;
    private readonly ISecretStore secrets;
    private readonly ISettingsStore settings;
    private readonly IMachineDescription machine;
    private readonly IAppLog log;
    private readonly TimeProvider time;

    private AccountState state = new AccountState.SignedOut();
    private AccountBalance balance;
    private AccountReferral referral;
    private Uri referralTermsURL;
    private string referralTermsVersion;
    private string message;
    /// <summary>
    /// Used until a config names the reward.
    /// </summary>
    private double referralReward = 5;
    /// <summary>
    /// An empty string means no invite code.
    /// </summary>
    private string pendingInviteCode = "";
    private string token;
    private CancellationTokenSource signIn;
    private IReadOnlyDictionary<string, IReadOnlyList<string>> models = new Dictionary<string, IReadOnlyList<string>>();

    private AccountTrial trial;
    private bool trialIsOffered;
    private bool trialOfferIsKnown;
    private AccountTrial offeredTrial = new(3, 10800);

    /// <summary>The Lanvovex service, with its public address.</summary>
    public static Uri PublicServer { get; } = new("https://service.example");

    /// <summary>The server this copy talks to. Something else can be picked with a setting, or with the
    /// <c>LANVOVEX_SERVER</c> environment variable when the server is being developed.</summary>
    public static Uri DefaultServer { get; } = Uri.TryCreate(
        Environment.GetEnvironmentVariable("LANVOVEX_SERVER"), UriKind.Absolute, out var instead)
            ? instead
            : PublicServer;

    public LanvovexAccount(AppHttp http, AppVersion appVersion, ISecretStore secrets, ISettingsStore settings,
        IMachineDescription machine, Uri? server = null, IAppLog? log = null, TimeProvider? time = null)
    {
        this.http = http;
        this.appVersion = appVersion;
        this.secrets = secrets;
        this.settings = settings;
        this.machine = machine;
        this.log = log ?? NoLog.Instance;
        this.time = time ?? TimeProvider.System;
        // Server must be set before TokenAccount, and TokenAccount before the token is read.
        Server = server ?? DefaultServer;
        TokenAccount = TokenAccountFor(Server);
        token = secrets.Get(TokenAccount);
        // A token together with a saved email means signed in. Signing in also closes the free
        // call offer, and that flag is set here if it was still false.
        if (token is not null && settings.GetString(EmailKey) is { } email)
        {
            state = new AccountState.SignedIn(email);
            // Only an explicit false is changed; the flag is set to true.
            if (settings.GetBool(TrialClosedKey) is false)
                settings.Set(TrialClosedKey, true);
        }
        else if (AccountTrial.From(settings.Get(TrialKey)) is { } kept && (token is not null || kept.HasEnded))
        {
            // Free calls that ran out stay remembered even without a token, so they are not offered again.
            trial = kept;
        }
    }

    // MARK: Address

    /// <summary>The address of the server.</summary>
    public Uri Server { get; }

    /// <summary>The secret store account the device token lives under. It depends on <see cref="Server"/>,
    /// so that the answers one server gave cannot be taken as the other's.</summary>
    public string TokenAccount { get; }

    /// <summary>The secret store account for a server.</summary>
    public static string TokenAccountFor(Uri server)
    {
        if (server.AbsoluteUri == PublicServer.AbsoluteUri)
            return "lanvovex-device-token";
        var port = ExplicitPort().Match(server.OriginalString) is { Success: true } match ? match.Groups[1].Value : "0";
        return $"lanvovex-device-token.{server.DnsSafeHost}-{port}";
    }

    public Uri TermsURL => Address("tos");
    public Uri PrivacyURL => Address("privacy");

    /// <summary>The referral rules page on this server.</summary>
    public Uri DefaultReferralTermsURL => Address("referral-terms");

    // MARK: Observable state

    /// <summary>Something about the account changed: signed in, left, balance refreshed.</summary>
    public event Action? Changed;

    public AccountState State => Locked(() => state);
    public AccountBalance? Balance => Locked(() => balance);

    /// <summary>The referral page. What it has counted, what it is worth right now, and whether the terms
    /// behind it were agreed to.</summary>
    public AccountReferral Referral => Locked(() => referral);

    /// <summary>The terms the current referral page is under.</summary>
    public Uri ReferralTermsURL => Locked(() => referralTermsURL);

    /// <summary>What an accepted invite and its completion are worth the last time the server was asked.</summary>
    public double ReferralReward => Locked(() => referralReward);

    /// <summary>A notice about the account to show, or <c>null</c>.</summary>
    public string? Message => Locked(() => message);

    /// <summary>Models the server offers for this account, by what they do. Empty while signed out.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Models => Locked(() => models);

    public bool IsSignedIn => State is AccountState.SignedIn;

    /// <summary>The free calls picked up on this device, or <c>null</c>.</summary>
    public AccountTrial? Trial => Locked(() => trial);

    /// <summary>Whether this device may get free calls, as the server said.</summary>
    public bool TrialIsOffered => Locked(() => trialIsOffered);

    /// <summary>The device token, while there is an account or free calls. With neither it is <c>null</c>,
    /// even if one is still kept.</summary>
    public string? DeviceToken => Locked(() =>
        state is not AccountState.SignedIn && trial is null ? null : token);

    /// <summary>
    /// Account-only calls use this, so a token held only for free calls is never sent to them.
    /// </summary>
    private string? AccountToken => Locked(() => state is AccountState.SignedIn ? token : null);

    /// <summary>Free calls are all this device has, and it still has some.</summary>
    public bool TrialIsRunning => Locked(() => state is not AccountState.SignedIn && trial is { HasEnded: false });

    public bool TrialHasEnded => Locked(() => state is not AccountState.SignedIn && trial is { HasEnded: true });
    /// <summary>
    /// Zero while signed in, and zero with no trial.
    /// </summary>
    public int TrialCallsLeft => Locked(() => state is not AccountState.SignedIn ? trial?.CallsLeft ?? 0 : 0);

    /// <summary>Showing free calls as an option makes sense: the server said this device may still have some,
    /// and they have not already been used.</summary>
    public bool OffersTrial => Locked(() =>
        trialIsOffered && trial is null && state is not AccountState.SignedIn) &&
        settings.GetBool(TrialClosedKey) is false;

    /// <summary>The account, or free calls chosen on this device, will transcribe calls that are recorded.</summary>
    public bool TranscribesNewCallsByItself =>
        IsSignedIn || (TrialIsRunning && settings.GetBool(TrialCallChosenKey));

    /// <summary>There is an invitation to send: signed in, and the referral is worth something.</summary>
    public bool InvitesAreOpen => Locked(() =>
        state is AccountState.SignedIn && referral is { Reward: > 0, MaxPerYear: > 0 });

    /// <summary>Why the account cannot spend right now, while the free credit has not yet renewed;
    /// <c>null</c> otherwise.</summary>
    public string? SpendingBlock
    {
        get
        {
            // A balance that cannot spend gives no notice once its reset time has passed, since
            // the balance may not have been refreshed since.
            if (Balance is not { CanSpend: false } blocked) return null;
            if (blocked.ResetsAt is not { } resets || resets <= time.GetUtcNow()) return null;
            return L.T("Today's free Lanvovex credit is used up. It renews at {0}.", DateText.ShortTime(resets, null));
        }
    }

    // MARK: Model

    public static string Credit(double amount) => amount.ToString("N2", CultureInfo.CurrentCulture) + " D";

    /// <summary>The first model of the kind the server offers, or <paramref name="fallback"/> while signed
    /// out or while the answer has not arrived.</summary>
    public string Model(string kind, string fallback) =>
        Models.TryGetValue(kind, out var found) && found.Count > 0 ? found[0] : fallback;

    /// <summary>Remembers that a call was chosen to be sent with the free calls.</summary>
    public void NoteTrialCallChosen()
    {
        // Only noted while free calls are running and there is no account.
        if (TrialIsRunning) settings.Set(TrialCallChosenKey, true);
    }

    // MARK: Server calls

    public async Task CheckTrialAsync(CancellationToken cancellation = default)
    {
        // When signed in, LoadTrialOfferAsync returns at once, so this only loads the offer while
        // signed out with no trial. Otherwise the trial is updated through the account refresh.
        if (Trial is null || IsSignedIn)
            await LoadTrialOfferAsync(cancellation);
        else
            await RefreshAsync(cancellation);
    }

    public async Task LoadTrialOfferAsync(CancellationToken cancellation = default)
    {
        // The offer is fetched only once per instance, since trialOfferIsKnown stays true after
        // one successful read. A non-200 reply leaves it false, so a later call asks again.
        if (Locked(() => trialOfferIsKnown || trial is not null || state is AccountState.SignedIn)) return;
        if (settings.GetBool(TrialClosedKey)) return;
        try
        {
            var reply = await CallAsync(HttpMethod.Get, "v1/auth/config", namesDevice: false, cancellation: cancellation);
            if (reply.Status == 200)
                ReadConfig(reply.Json);
        }
        catch (HttpRequestException) { }
    }

    /// <summary>Marks the free calls on this device as used up.</summary>
    public void EndTrial()
    {
        // While signed in there are no free calls to end. An already ended trial is not written
        // again.
        var ended = Locked(() => state is AccountState.SignedIn ? null : trial);
        if (ended is null || ended.Ended) return;
        Keep(ended with { Ended = true });
        log.Write("the free calls are used up");
    }

    /// <summary>Picking up the free calls sends the current terms version, so a request made with an older
    /// version of them is asked again once with the new one.</summary>
    public async Task<TrialStart> StartTrialAsync(CancellationToken cancellation = default)
    {
        try
        {
            var reply = await RequestTrialAsync(cancellation);
            // Retried once only. A second tos_outdated falls through to the code switch.
            if (reply.Status == 409 && reply.Code == "tos_outdated")
                reply = await RequestTrialAsync(cancellation);
            // Both the token and a readable trial are needed; otherwise the reply is handled as a
            // refusal or failure by its code.
            if (reply.Status == 201 && JsonRead.Str(reply.Json, "api_token") is { } granted &&
                AccountTrial.From(JsonRead.Member(reply.Json, "trial")) is { } started)
            {
                // The token first: the moment the trial summary appears, the call screen reads it, and
                // asking for a refresh right away would have nothing to be refreshed with.
                secrets.SetOrDelete(TokenAccount, granted);
                // A choice made for earlier free calls must not carry over to the new ones.
                settings.Remove(TrialCallChosenKey);
                settings.Set(TrialKey, started.Json);
                Change(() => { token = granted; trial = started; });
                log.Write("started the free calls");
                await RefreshAsync(cancellation);
                return new TrialStart.Started();
            }

            // Without a server message, the generic unexpected error text is used.
            var refusal = reply.Message ?? AccountError.Unexpected().Message;
            switch (reply.Code)
            {
                // The trial the server last offered is kept as ended. That makes trial non-null,
                // so OffersTrial turns false, and the constructor reloads ended trials even
                // without a token, so this survives a restart.
                case "trial_used":
                    Keep(Locked(() => offeredTrial) with { Ended = true });
                    goto case "too_many_requests";
                // Unlike trial_unavailable, this closes the offer in settings, so it stays closed
                // across restarts.
                case "has_account":
                    settings.Set(TrialClosedKey, true);
                    Change(() => trialIsOffered = false);
                    goto case "too_many_requests";
                // Only the in-memory flag is cleared; the next config read can turn the offer back
                // on.
                case "trial_unavailable":
                    Change(() => trialIsOffered = false);
                    goto case "too_many_requests";
                case "too_many_requests":
                case "device_required":
                    return new TrialStart.Refused(refusal);
                default:
                    return new TrialStart.Failed(refusal);
            }
        }
        catch (Exception error) when (error is AccountError or HttpRequestException or IOException)
        {
            return new TrialStart.Failed(error.Message);
        }
    }

    private async Task<Reply> RequestTrialAsync(CancellationToken cancellation)
    {
        // A config without tos_version throws, and StartTrialAsync turns that into Failed. Reading
        // the config here also refreshes the offer and the referral terms.
        var config = await CallAsync(HttpMethod.Get, "v1/auth/config", cancellation: cancellation);
        if (JsonRead.Str(config.Json, "tos_version") is not { } terms)
            throw AccountError.Unexpected();
        ReadConfig(config.Json);
        return await CallAsync(HttpMethod.Post, "v1/trial", body: new Dictionary<string, object?>
        {
            ["tos_version"] = terms,
            ["device_name"] = machine.DeviceName,
        }, cancellation: cancellation);
    }

    private void Keep(AccountTrial? kept)
    {
        settings.Set(TrialKey, kept?.Json);
        Change(() => trial = kept);
    }

    private void ReadConfig(JsonElement json)
    {
        ReadReferralConfig(json);
        var offer = JsonRead.Obj(json, "trial");
        Change(() =>
        {
            // A config without a trial object, or without "available", counts as not offered.
            trialIsOffered = offer is null ? false : JsonRead.Flag(offer.GetValueOrDefault(), "available") ?? false;
            // An unreadable trial in the config keeps the offer already known.
            offeredTrial = AccountTrial.From(offer) ?? offeredTrial;
            trialOfferIsKnown = true;
        });
    }

    // MARK: Sign in

    public async Task RegisterAsync(string email, string referralCode = "")
    {
        var code = referralCode.Trim();
        var address = email.Trim();
        // Each attempt gets its own cancellation source, and starting one cancels the one before,
        // so an older poll stops and its late results cannot overwrite the state of the newer
        // attempt.
        var attempt = new CancellationTokenSource();
        var cancellation = attempt.Token;
        // The invite code is remembered so that sending the link again uses it too.
        Change(() =>
        {
            pendingInviteCode = code;
            signIn?.Cancel();
            signIn = attempt;
            state = new AccountState.Sending();
            message = null;
        });
        try
        {
            // Agreeing to the referral rules is part of asking with an invitation.
            var acceptedReferralTerms = code.Length > 0 ? Locked(() => referralTermsVersion) : null;
            var reply = await CallAsync(HttpMethod.Post, "v1/auth/registrations", body: new Dictionary<string, object?>
            {
                ["email"] = address,
                ["device_name"] = machine.DeviceName,
                ["referral_code"] = code,
                ["referral_terms_version"] = acceptedReferralTerms,
            }, cancellation: cancellation);
            if (JsonRead.Str(reply.Json, "id") is not { } id
                || JsonRead.Str(reply.Json, "poll_secret") is not { } secret
                || JsonRead.Str(reply.Json, "expires_at") is not { } until
                || DateText.ParseInternet(until) is not { } expires)
                throw AccountError.Server(reply.Message ?? L.T("Signing in failed ({0}).", reply.Status));
            // Without an interval from the server, polling waits 2 seconds between polls.
            var interval = JsonRead.Num(reply.Json, "interval") ?? 2;
            Change(() =>
            {
                // A cancelled attempt must not set Waiting over the state a newer attempt or
                // Cancel has already set.
                if (!cancellation.IsCancellationRequested)
                    state = new AccountState.Waiting(address, expires);
            });
            await PollAsync(id, secret, address, expires, interval, cancellation);
        }
        catch (Exception error) when (error is AccountError or HttpRequestException)
        {
            // Errors from an attempt that was cancelled are swallowed, so the caller of a
            // superseded attempt sees it finish without an error.
            if (!cancellation.IsCancellationRequested)
            {
                Change(() => { state = new AccountState.SignedOut(); message = error.Message; });
                throw;
            }
        }
    }

    public Task ResendAsync(string email) => RegisterAsync(email, Locked(() => pendingInviteCode));

    public void Cancel()
    {
        Change(() =>
        {
            signIn?.Cancel();
            signIn = null;
            state = new AccountState.SignedOut();
            message = null;
        });
    }

    private async Task PollAsync(string id, string secret, string email, DateTimeOffset expires, double interval, CancellationToken cancellation)
    {
        // Polling runs until 30 seconds past the stated expiry, and it waits one interval before
        // each poll, including the first. With an expiry of 12:00:00, no poll starts after
        // 12:00:30.
        while (time.GetUtcNow() < expires.AddSeconds(30))
        {
            await Task.Delay(TimeSpan.FromSeconds(interval), time, cancellation);
            Reply reply;
            // The poll secret is sent as the bearer for this request.
            try { reply = await CallAsync(HttpMethod.Post, $"v1/auth/registrations/{id}/poll", secret, cancellation: cancellation); }
            catch (HttpRequestException) { continue; }  // A dropped request while an email link is still being confirmed is worth trying again.

            switch (reply.Status)
            {
                case 200:
                    if (JsonRead.Str(reply.Json, "api_token") is not { } granted)
                        throw AccountError.Unexpected();
                    // The email the server confirms is preferred over the one typed.
                    var signedInAs = JsonRead.Str(reply.Json, "email") ?? email;
                    secrets.SetOrDelete(TokenAccount, granted);
                    settings.Set(EmailKey, signedInAs);
                    // With an account, free calls are no longer offered on this device.
                    settings.Set(TrialClosedKey, true);
                    settings.Remove(TrialKey);
                    settings.Remove(TrialCallChosenKey);
                    Change(() =>
                    {
                        token = granted;
                        trial = null;
                        state = new AccountState.SignedIn(signedInAs);
                        // Without a referral outcome, the message stays as it is, which
                        // RegisterAsync cleared when the attempt began.
                        message = JsonRead.Str(reply.Json, "referral") switch
                        {
                            "pending" => L.T("Invite accepted. You and your friend each get {0} after your first transcription of a minute or more.", Credit(referralReward)),
                            "not_eligible" => L.T("Signed in. The invite code only applies to new Lanvovex users, so no referral credit this time."),
                            _ => message,
                        };
                    });
                    log.Write("signed in to Lanvovex");
                    await RefreshAsync(cancellation);
                    return;
                case 202:
                // 429 is handled like 202: the same interval is kept, with no extra backoff.
                case 429:
                    break;  // Still waiting to confirm the address, or asked to slow down: keep waiting.
                default:
                    throw AccountError.Server(reply.Message ?? L.T("Signing in failed ({0}).", reply.Status));
            }
        }
        // Reached only when the time ran out without a 200 or an error status.
        throw AccountError.Server(L.T("The confirmation link expired. Send a new one."));
    }

    public async Task RefreshAsync(CancellationToken cancellation = default)
    {
        if (DeviceToken is not { } bearer) return;
        try
        {
            var reply = await CallAsync(HttpMethod.Get, "v1/account", bearer, cancellation: cancellation);
            // The token is compared again after the await; if a sign-out or a new token came in
            // meanwhile, this answer belongs to the old token and is dropped.
            if (Locked(() => token) != bearer) return;  // Signed out or out of date: drop the answer.

            switch (reply.Status)
            {
                // While signed in, a refused token signs the account out with a notice. With only
                // free calls, it ends them instead.
                case 401 or 403:
                    if (IsSignedIn)
                        ForgetToken(reply.Message ?? L.T("You were signed out. Sign in again."));
                    else
                        TrialTokenWasRefused();
                    return;
                // Any other status leaves the balance, trial and models as they are.
                case not 200:
                    return;
            }
            var json = reply.Json;
            if (IsSignedIn)
            {
                // The server says the day's sum and when it renews, so that the account view shows the same
                // countdown everywhere.
                var refreshed = new AccountBalance(
                    JsonRead.Num(json, "free_d") ?? 0, JsonRead.Num(json, "daily_free_d") ?? 0,
                    JsonRead.Str(json, "resets_at") is { } when ? DateText.ParseInternet(when) : null,
                    (JsonRead.Str(json, "tier") ?? "").Length > 0)
                {
                    Referral = JsonRead.Num(json, "referral_d") ?? 0,
                    ReferralLots = Lots(JsonRead.Member(json, "referral_lots")),
                };
                Change(() =>
                {
                    balance = refreshed;
                    // The account settings read the email from here, and an e-mail change from elsewhere
                    // has to land somewhere it is shown.
                    if (JsonRead.Str(json, "email") is { } email
                        && state is AccountState.SignedIn signedIn && signedIn.Email != email)
                        state = new AccountState.SignedIn(email);
                });
            }
            // Free calls ride along in the same answer.
            else if (AccountTrial.From(JsonRead.Member(json, "trial")) is { } healthy)
            {
                // Calls that were once used up stay used up.
                var known = Trial;
                // Ended is sticky: if the server says false but the kept trial says true, the
                // result stays true.
                var kept = healthy with { Ended = healthy.Ended || (known?.Ended ?? false) };
                // Record equality skips the settings write and the Changed event when nothing
                // differs.
                if (kept != known) Keep(kept);
            }

            // The models request runs after both branches, and its status is not checked. An
            // answer without a data list leaves the model list empty.
            var modelReply = await CallAsync(HttpMethod.Get, "v1/models", bearer, cancellation: cancellation);
            if (Locked(() => token) != bearer) return;
            var byKind = new Dictionary<string, List<string>>();
            foreach (var item in JsonRead.Objs(modelReply.Json, "data") ?? [])
                if (JsonRead.Str(item, "id") is { } id && JsonRead.Str(item, "kind") is { } kind)
                {
                    // Ids keep the server's order within each kind, and Model picks the first.
                    if (!byKind.TryGetValue(kind, out var list)) byKind[kind] = list = [];
                    list.Add(id);
                }
            Change(() => models = byKind.ToDictionary(entry => entry.Key, entry => (IReadOnlyList<string>)entry.Value));
        }
        catch (HttpRequestException error)
        {
            log.Write("account refresh failed: " + Log.Describe(error));
        }
    }

    private void TrialTokenWasRefused()
    {
        // The refused token is deleted before the trial is marked ended. DeviceToken is then null,
        // and the ended trial stays stored so it is not offered again.
        secrets.Delete(TokenAccount);
        Change(() =>
        {
            token = null;
            models = new Dictionary<string, IReadOnlyList<string>>();
        });
        EndTrial();
    }

    public async Task RefreshReferralAsync(CancellationToken cancellation = default)
    {
        if (AccountToken is not { } bearer) return;
        Reply reply;
        try { reply = await CallAsync(HttpMethod.Get, "v1/referral", bearer, cancellation: cancellation); }
        catch (HttpRequestException) { return; }
        if (reply.Status != 200) return;
        Change(() =>
        {
            // Dropped if the account was left or the token changed while waiting.
            if (state is AccountState.SignedIn && token == bearer) referral = ReferralFrom(reply.Json);
        });
    }

    /// <summary>Reads the referral rules from the server's configuration: their version, where they are
    /// shown, and what an invite is worth.</summary>
    private void ReadReferralConfig(JsonElement json)
    {
        if (JsonRead.Obj(json, "referral") is not { } info) return;
        Change(() =>
        {
            referralTermsVersion = JsonRead.Str(info, "terms_version");
            // A config without terms_url or terms_version clears the known values, while a missing
            // reward keeps the previous one.
            referralTermsURL = JsonRead.Str(info, "terms_url") is { } where ? ServerAddress.Web(where) : null;
            referralReward = JsonRead.Num(info, "reward_d") ?? referralReward;
        });
    }

    private AccountReferral ReferralFrom(JsonElement json)
    {
        var friends = (JsonRead.Objs(json, "referrals") ?? [])
            .Select(item =>
                JsonRead.Str(item, "friend") is { } friend && JsonRead.Str(item, "status") is { } status
                    ? new ReferralFriend(friend, status, (JsonRead.Str(item, "created_at") is { } when ? DateText.ParseInternet(when) : null) ?? time.GetUtcNow())
                    : (ReferralFriend?)null);

        var agreed = JsonRead.Flag(json, "agreed") ?? false;
        var version = JsonRead.Str(json, "terms_version") ?? "";
        var termsURL = JsonRead.Str(json, "terms_url") is { } url ? ServerAddress.Web(url) : null;
        return new AccountReferral(
            agreed,
            version,
            termsURL,
            JsonRead.Num(json, "reward_d") ?? 5,
            (int)(JsonRead.Int(json, "max_per_year") ?? 20),
            JsonRead.Str(json, "code"),
            JsonRead.Str(json, "link") is { } link ? ServerAddress.Web(link) : null,
            [.. friends.OfType<ReferralFriend>()]);
    }

    private static ValueList<ReferralLot> Lots(JsonElement? value)
    {
        var lots = (JsonRead.AsObjects(value) ?? [])
            .Select(lot => JsonRead.Num(lot, "remaining_d") is { } remaining
                && JsonRead.Str(lot, "expires_at") is { } when
                && DateText.ParseInternet(when) is { } expires
                    ? new ReferralLot(remaining, expires)
                    : (ReferralLot?)null);
        // Entries missing a field or with an unreadable date are dropped. The rest are ordered by
        // expiry, soonest first.
        return [.. lots.OfType<ReferralLot>().OrderBy(lot => lot.ExpiresAt)];
    }

    /// <summary>Agrees to the version of the referral rules the server currently names, or else to the
    /// version already known.</summary>
    public async Task AgreeToReferralTermsAsync(CancellationToken cancellation = default)
    {
        if (AccountToken is not { } bearer) return;
        try
        {
            // The version falls back from the referral page to the config version read earlier,
            // and a fresh config below overrides both.
            var current = Locked(() => referral?.TermsVersion ?? referralTermsVersion);
            var config = await CallAsync(HttpMethod.Get, "v1/auth/config", cancellation: cancellation);
            if (config.Status == 200)
            {
                ReadConfig(config.Json);
                current = Locked(() => referralTermsVersion) ?? current;
            }
            if (current is null) return;
            // Stored before agreeing, so a later registration with a code sends this version.
            Change(() => referralTermsVersion = current);
            var reply = await CallAsync(HttpMethod.Post, "v1/referral/agreement",
                bearer, new Dictionary<string, object?> { ["terms_version"] = current }, cancellation: cancellation);
            if (reply.Status != 200) return;
            Change(() =>
            {
                if (state is AccountState.SignedIn && token == bearer) referral = ReferralFrom(reply.Json);
            });
        }
        catch (Exception error) when (error is AccountError or HttpRequestException)
        {
            Change(() => message = error.Message);
        }
    }

    public async Task SignOutAsync()
    {
        // Only an account can sign out; a device with only free calls returns here.
        if (AccountToken is not { } bearer) return;
        // The account is forgotten locally first, passing on the notice already shown. The server
        // call has no cancellation, and its failure does not bring the account back.
        ForgetToken(Message);
        try { await CallAsync(HttpMethod.Delete, "v1/auth/token", bearer); }
        catch (HttpRequestException) { }  // Already forgotten here; a token that stops working expires on its own too.
    }

    /// <summary>Removes the account together with everything the server knows about it. Only an answer that
    /// really removed it forgets the account here.</summary>
    public async Task DeleteAccountAsync(CancellationToken cancellation = default)
    {
        if (AccountToken is not { } bearer) return;
        try
        {
            var reply = await CallAsync(HttpMethod.Delete, "v1/account", bearer, cancellation: cancellation);
            // Only 204 counts as removed; any other status keeps the account and shows a message.
            if (reply.Status != 204)
            {
                Change(() => message = reply.Message ?? L.T("Couldn't delete the account ({0}).", reply.Status));
                return;
            }
            ForgetToken(L.T("Your Lanvovex account was deleted."));
        }
        catch (HttpRequestException error)
        {
            Change(() => message = error.Message);
        }
    }

    private void ForgetToken(string? notice)
    {
        // Trial fields and TrialClosedKey are left alone, so free calls are not offered again
        // after signing out.
        secrets.Delete(TokenAccount);
        settings.Remove(EmailKey);
        // The balance only means something for the account it was spoken about, so it is dropped with it.
        Change(() =>
        {
            token = null;
            balance = null;
            models = new Dictionary<string, IReadOnlyList<string>>();
            referral = null;
            pendingInviteCode = "";
            state = new AccountState.SignedOut();
            message = notice;
        });
    }

    // MARK: HTTP

    /// <summary>Asks the server something. <paramref name="namesDevice"/> is passed on to the version tag
    /// of the request.</summary>
    private async Task<Reply> CallAsync(HttpMethod method, string path, string? bearer = null,
        IDictionary<string, object?>? body = null, bool namesDevice = true, CancellationToken cancellation = default)
    {
        // The path is resolved against Server, keeping any path Server has.
        using var request = new HttpRequestMessage(method, Address(path));
        if (bearer is not null) RequestAuthorization.SetHeader(request, "Authorization", "Bearer " + bearer);
        appVersion.Tag(request, namesDevice);
        if (body is not null)
        {
            // The body is compact JSON in UTF-8. The content type is added without validation.
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonText.Compact(body)));
            request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        }
        // Each request has a 20 second limit.
        var answer = await http.SendAsync(request, TimeSpan.FromSeconds(20), cancellation);
        // A body that is not a JSON object becomes an empty object, so field reads give null
        // instead of throwing.
        return new Reply(answer.Status, JsonRead.Object(answer.Body) ?? JsonRead.EmptyObject);
    }

    private Uri Address(string path) => new(Server.AbsoluteUri.TrimEnd('/') + "/" + path);

    private T Locked<T>(Func<T> read)
    {
        using (gate.EnterScope()) return read();
    }

    /// <summary>Something about the account changed; view models reading the state listen for this, because
    /// none of them polls the account.</summary>
    private void Change(Action change)
    {
        // Changed is raised after the lock is released, on the caller's thread, even when the
        // change altered nothing.
        using (gate.EnterScope()) change();
        Changed?.Invoke();
    }

    /// <summary>The explicit port of an address, if it has one.</summary>
    [GeneratedRegex(@"^[^/]*//[^/?#]*:(\d+)(?:[/?#]|$)")]
    private static partial Regex ExplicitPort();

    private sealed record Reply(int Status, JsonElement Json)
    {
        public string? Message => JsonRead.Obj(Json, "error") is { } error ? JsonRead.Str(error, "message") : null;
        public string? Code => JsonRead.Obj(Json, "error") is { } error ? JsonRead.Str(error, "code") : null;
    }
}
