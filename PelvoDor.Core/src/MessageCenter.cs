/*
 * Keeps the server's broadcast messages, the ids the reader has marked read and the selected
 * message, with all mutable state guarded by one lock and the events raised only after it is
 * released. The constructor loads the cached list, its ETag and the read set from settings.
 * RunAsync calls PollAsync repeatedly. PollAsync sends a conditional GET and, on a 200, passes the
 * decoded list to Update. Update swaps the list in, rewrites the cache, drops read ids and the
 * selection for vanished messages, and chooses which new messages to announce from a stored
 * highest-notified id.
 */
using System.Text;
using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>
///     The app's messages from its authors.
/// </summary>
///
/// <remarks>
///     The list is one JSON document fetched from the server, so that, once published,
///     older versions of the app show them too. It's kept whole so it's shown even when the
///     server can't be reached. The read set is local to one installation.
/// </remarks>
public sealed class MessageCenter
{
    public const string MessageIDKey = "messageID";

    /// <summary>
    ///     Checking a busy period short enough that closing the window isn't missed for long,
    ///     long enough not to ask for them constantly.
    /// </summary>
    public static TimeSpan Interval { get; } =
        Environment.GetEnvironmentVariable("DSREC_MESSAGES_POLL") is { } text &&
        Strings.Number(text) is { } seconds &&
        seconds >= 5
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.FromMinutes(15);

    private readonly AppHttp http;
    private readonly UsageStatistics statistics;
    private readonly ISettingsStore settings;
    private readonly Uri server;
    private readonly IAppLog log;
    private readonly TimeProvider time;
    private readonly Lock gate = new();
    private IReadOnlyList<BroadcastMessage> messages = [];
    private HashSet<long> read = [];
    private long? selected;
    /// <summary>
    /// Comes from the last 200 answer or from the cache, and is sent as If-None-Match so that an
    /// unchanged list comes back as a 304 with no body.
    /// </summary>
    private string? etag;
    /// <summary>
    /// Lets a second PollAsync return at once while one is still running, so two requests never
    /// overlap.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Stays false until a request has been sent, so statistics.Tag is told true only for the first
    /// request that got through.
    /// </summary>
    private bool launchReported;

    public event Action? Changed;

    /// <summary>
    ///     Fires with new unread messages to show the reader about.
    /// </summary>
    public event Action<IReadOnlyList<BroadcastMessage>>? Announced;

    /// <summary>
    ///     Fires with ids of messages to take back from the desktop.
    /// </summary>
    public event Action<IReadOnlyList<long>>? Withdrawn;

    public MessageCenter(
        AppHttp http,
        UsageStatistics statistics,
        ISettingsStore settings,
        Uri? server = null,
        IAppLog? log = null,
        TimeProvider? time = null)
    {
        this.http = http;
        this.statistics = statistics;
        this.settings = settings;
        this.server = server ?? LanvovexAccount.DefaultServer;
        this.log = log ?? NoLog.Instance;
        this.time = time ?? TimeProvider.System;

        // The cache holds the server answer's shape plus an etag member, as Encoded writes it, so
        // the same Decoded reads both.
        var cache = settings.GetString(CacheKey);
        if (cache is not null && JsonRead.Object(cache) is { } cached)
        {
            try
            {
                messages = Decoded(cached);
                // This runs only after Decoded succeeds, so an unreadable cache also leaves etag
                // null and the first poll fetches the whole list rather than getting a 304.
                etag = JsonRead.Str(cached, "etag");
            }
            catch (FormatException)
            {
                // An unreadable cache leaves the list empty until the server answers.
            }
        }

        // A missing setting gives an empty set.
        read = [.. settings.GetIntegers(ReadKey) ?? []];
    }

    public IReadOnlyList<BroadcastMessage> Messages => Locked(() => messages);

    /// <summary>
    /// Hands out a copy, so callers see neither later changes nor a set they could alter.
    /// </summary>
    public IReadOnlySet<long> Read => Locked(() => new HashSet<long>(read));

    public long? Selected
    {
        get => Locked(() => selected);
        set
        {
            lock (gate)
            {
                selected = value;
            }

            // Raised even when the value is unchanged.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Read ids of messages no longer listed don't count; for example, listed ids 4, 5 and 6 with
    /// read {5, 9} give 2.
    /// </summary>
    public int UnreadCount => Locked(() => messages.Count(message => !read.Contains(message.Id)));

    /// <summary>
    ///     Per message, so marking one of three read doesn't take away the others'.
    /// </summary>
    public static string NotificationID(long id) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"message-{id}");

    /// <summary>
    ///     Until cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellation)
    {
        try
        {
            while (true)
            {
                await PollAsync(cancellation);
                await Task.Delay(Interval, time, cancellation);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task PollAsync(CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (polling)
            {
                return;
            }

            polling = true;
        }

        try
        {
            // TrimEnd means a server address given with or without a trailing slash yields a
            // single slash before v1/messages.
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(server.AbsoluteUri.TrimEnd('/') + "/v1/messages"));
            if (Locked(() => etag) is { } tag)
            {
                request.SetHeader("If-None-Match", tag);
            }

            statistics.Tag(request, !Locked(() => launchReported));
            var reply = await http.SendAsync(request, TimeSpan.FromSeconds(20), cancellation);
            // This is set for any answer, but a send that throws leaves it false, so the next poll
            // reports the launch again.
            lock (gate)
            {
                launchReported = true;
            }

            switch (reply.Status)
            {
                case 200:
                    // A body that isn't a JSON object becomes a FormatException, which is logged
                    // below like a malformed member.
                    var answer = JsonRead.Object(reply.Body)
                        ?? throw new FormatException(
                            "The data couldn't be read because it isn't in the correct format.");
                    // Update is reached only after the whole list decodes. A missing ETag header
                    // clears the tag, so the next poll is unconditional.
                    Update(Decoded(answer), reply.Header("ETag"));
                    break;
                // The cached list and tag are still current, so no state changes and no events
                // fire.
                case 304:
                    break;
                default:
                    log.Write(string.Create(
                        System.Globalization.CultureInfo.InvariantCulture,
                        $"messages: server answered {reply.Status}"));
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or FormatException)
        {
            // Other exceptions, including cancellation, reach the caller. The list is left as it
            // was.
            log.Write($"messages: {ex.Message}");
        }
        finally
        {
            lock (gate)
            {
                // Cleared in every case, including cancellation, so later polls are never blocked.
                polling = false;
            }
        }
    }

    public void MarkRead(long? id)
    {
        lock (gate)
        {
            // Only a listed id that isn't already read counts. Null, unknown or repeated ids
            // return without saving or raising events.
            if (id is { } marked
                && messages.Any(message => message.Id == marked)
                && read.Add(marked))
            {
                SaveRead();
            }
            else
            {
                return;
            }
        }

        // The marked id is withdrawn so its desktop notification goes away, matching
        // NotificationID's per-message ids.
        Withdrawn?.Invoke([id.Value]);
        Changed?.Invoke();
    }

    /// <summary>
    ///     The setting's throw-away, so the reading doesn't wait for the desktop to look.
    /// </summary>
    public void ShowSample(BroadcastMessage message)
    {
        lock (gate)
        {
            // Neither cache nor etag is touched. The next Update diffs against this one-item list,
            // so it withdraws the sample's id unless the server lists that id.
            messages = [message];
            selected = message.Id;
        }

        Changed?.Invoke();
    }

    private void Update(IReadOnlyList<BroadcastMessage> list, string? newTag)
    {
        List<long> taken;
        List<BroadcastMessage> announcing = [];
        lock (gate)
        {
            // For example, old ids {4, 5, 6} and new ids {5, 6, 7} give taken = [4].
            taken = messages.Select(message => message.Id).Except(
                list.Select(message => message.Id)).ToList();
            messages = list;
            etag = newTag;
            // Written inside the lock so the cached copy and the in-memory list always match.
            settings.Set(CacheKey, Encoded(newTag, list));
            if (taken.Count > 0 && selected is { } chosen && taken.Contains(chosen))
            {
                selected = null;
            }

            // Drops read ids whose messages are gone, then stores the trimmed set.
            read.IntersectWith(list.Select(message => message.Id));
            SaveRead();

            // This is the highest id ever seen as fresh. It defaults to 0, so on a first run every
            // listed message is fresh. With a stored 6 and listed ids 5 to 8, fresh is [7, 8] and
            // 8 is stored. Fresh messages outside AnnounceWithin still advance the mark without
            // being announced.
            var notifiedThrough = settings.GetInteger(NotifiedThroughKey) ?? 0;
            var fresh = list.Where(message => message.Id > notifiedThrough).ToList();
            if (fresh.Count > 0)
            {
                settings.Set(NotifiedThroughKey, fresh.Max(message => message.Id));
                var now = time.GetUtcNow();
                announcing = fresh
                    .Where(message => now - message.PublishedAt < AnnounceWithin)
                    .OrderByDescending(message => message.Id)
                    .Take(AnnounceMax)
                    .ToList();
            }
        }

        // Events fire in this order: Withdrawn, then Changed, then Announced.
        if (taken.Count > 0)
        {
            Withdrawn?.Invoke(taken);
        }

        Changed?.Invoke();
        if (announcing.Count > 0)
        {
            Announced?.Invoke(announcing);
        }
    }

    /// <summary>
    ///     Back in full.
    /// </summary>
    private void SaveRead()
    {
        // The ids are stored sorted ascending, so the stored value doesn't depend on the hash
        // set's order.
        settings.Set(ReadKey, read.Order());
    }

    private const string CacheKey = "messagesCache";
    private const string NotifiedThroughKey = "messagesNotifiedThrough";
    private const string ReadKey = "messagesRead";

    /// <summary>
    ///     No more.
    /// </summary>
    private const int AnnounceMax = 3;

    /// <summary>
    /// Compared with PublishedAt, not UpdatedAt, so an edit to an old message never brings it back
    /// as an announcement.
    /// </summary>
    private static readonly TimeSpan AnnounceWithin = TimeSpan.FromDays(7);

    private static IReadOnlyList<BroadcastMessage> Decoded(JsonElement answer)
    {
        // A missing member decodes as an empty list, which Update treats as all messages
        // withdrawn. A member that isn't an array of objects throws instead.
        if (JsonRead.Member(answer, "messages") is not { } found)
        {
            return [];
        }

        // One item missing a field fails the whole list, not just that item.
        return (JsonRead.AsObjects(found) ?? throw Unreadable("messages"))
            .Select(item => new BroadcastMessage(
                JsonRead.Int(item, "id") ?? throw Unreadable("id"),
                JsonRead.Str(item, "title") ?? throw Unreadable("title"),
                JsonRead.Str(item, "summary") ?? throw Unreadable("summary"),
                JsonRead.Str(item, "html") ?? throw Unreadable("html"),
                Date(item, "published_at"),
                Date(item, "updated_at")))
            .ToList();
    }

    private static DateTimeOffset Date(JsonElement item, string key)
    {
        var text = JsonRead.Str(item, key) ?? throw Unreadable(key);
        // A null from the parser, for text that isn't a date, is turned into a FormatException
        // here.
        return DateText.ParseInternet(text)
            ?? throw new FormatException($"not a date: {text}");
    }

    private static FormatException Unreadable(string key) =>
        new($"The data couldn't be read because \"{key}\" is missing or isn't in the correct format.");

    /// <summary>
    ///     Written in the shape that <see cref="Decoded" /> reads, so the cached copy loads like
    ///     a server answer.
    /// </summary>
    private static string Encoded(string? tag, IReadOnlyList<BroadcastMessage> list) =>
        JsonText.Compact(JsonText.WithoutNulls(
        [
            ("etag", tag),
            ("messages", list.Select(message => new Dictionary<string, object?>
            {
                ["id"] = message.Id,
                ["title"] = message.Title,
                ["summary"] = message.Summary,
                ["html"] = message.Html,
                ["published_at"] = DateText.InternetUTC(message.PublishedAt),
                ["updated_at"] = DateText.InternetUTC(message.UpdatedAt),
            }).ToList()),
        ]));

    /// <summary>
    /// Properties read through this, so each value they return is taken under the same lock that
    /// writers hold.
    /// </summary>
    private T Locked<T>(Func<T> get)
    {
        lock (gate)
        {
            return get();
        }
    }
}
