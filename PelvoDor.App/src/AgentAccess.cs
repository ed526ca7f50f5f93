/*
 * Owns the local agent socket and the permission switches that decide what a connected agent may
 * do. The constructor wraps the settings store in `AgentSettings` and builds `AgentCommands` from
 * the recorder model. It then calls `UpdateServer`, so a socket that is enabled in saved settings
 * opens straight away. Toggling `IsEnabled` starts or stops the server again through
 * `UpdateServer`, and a failed start is reported in `ServerFailure`. Requests arrive on the
 * server's side and are run on the dispatcher through `Respond`, and activity changes are
 * forwarded to the dispatcher before notifications are raised.
 */
using PelvoDor.Core;
using System.Windows;
using System.Windows.Threading;

namespace PelvoDor.App;

/// <summary>
/// The code agent's slice of the popover: the permissions the agent gets, whether its socket is open, and the
/// activity log showing what was asked. Only the activity list needs forwarding from its background thread.
/// </summary>
public sealed class AgentAccess : Observable
{
    /// <summary>How many recent calls the panel shows.</summary>
    public const int ShownActivity = 15;

    private readonly AgentSettings settings;
    private readonly AgentCommands commands;
    private readonly IAppLog log;
    private readonly Dispatcher dispatcher;
    private AgentSocketServer? server;
    private bool isListening;
    private string? serverFailure;

    public AgentAccess(RecorderModel model, ISettingsStore settings, IAppLog log, Dispatcher dispatcher)
    {
        this.settings = new AgentSettings(settings);
        this.log = log;
        this.dispatcher = dispatcher;
        commands = new AgentCommands(model, new AgentLibrary(model.Library), this.settings, log);
        // The event can fire off the UI thread, so notifications are queued on the dispatcher
        // instead of being raised inline.
        commands.ActivityChanged += () => dispatcher.BeginInvoke(ShowActivity);
        UpdateServer();
    }

    public static string SocketName => AgentSocket.Name;

    public bool IsEnabled
    {
        get => settings.IsEnabled;
        set
        {
            // An unchanged value returns early, so setting the same value never restarts the
            // server or raises a change.
            if (settings.IsEnabled == value) return;
            settings.IsEnabled = value;
            Changed(nameof(IsEnabled));
            UpdateServer();
        }
    }

    public bool CanReadArchive
    {
        get => settings.CanReadArchive;
        set
        {
            if (settings.CanReadArchive == value) return;
            settings.CanReadArchive = value;
            Changed(nameof(CanReadArchive));
        }
    }

    public bool CanControlRecording
    {
        get => settings.CanControlRecording;
        set
        {
            if (settings.CanControlRecording == value) return;
            settings.CanControlRecording = value;
            Changed(nameof(CanControlRecording));
        }
    }

    public bool IsListening
    {
        get => isListening;
        private set => Set(ref isListening, value);
    }

    public string? ServerFailure
    {
        get => serverFailure;
        private set => Set(ref serverFailure, value);
    }

    // -- The activity log ------------------------------------------------------------------

    public IReadOnlyList<AgentActivity> Activity => commands.Activity;

    public IReadOnlyList<AgentActivity> RecentActivity
    {
        get
        {
            // Copies the first `ShownActivity` entries into a new list. With 40 entries, the panel
            // gets 15.
            return Activity.Take(ShownActivity).ToList();
        }
    }

    public bool HasActivity => Activity.Count > 0;
    public string ActivityTitle => L.T("Recent agent activity ({0})", Activity.Count);

    public void ClearActivity() => commands.ClearActivity();

    public void ShutDown() => server?.Stop();

    private void ShowActivity() => ChangedAll(nameof(Activity), nameof(RecentActivity), nameof(HasActivity), nameof(ActivityTitle));

    private void UpdateServer()
    {
        // Cleared on every pass, so an old failure message disappears once the socket is disabled
        // or opens successfully.
        ServerFailure = null;
        if (IsEnabled && server is null)
        {
            // `server` is assigned only after `Start` succeeds. A failed start leaves it null, so
            // the next enable tries again.
            AgentSocketServer created = new(SocketName, Respond);
            try
            {
                created.Start();
                server = created;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                ServerFailure = L.T("Couldn't open the agent socket: {0}", error.Message);
                log.Write("agent socket failed: " + Log.Describe(error));
            }
        }
        else if (!IsEnabled && server is not null)
        {
            server.Stop();
            server = null;
        }
        // Reflects the server's own listening state, and false when there is no server.
        IsListening = server?.IsListening ?? false;
    }

    /// <summary>Agent requests run on the dispatcher, where the app's own actions run.</summary>
    private async Task<byte[]> Respond(byte[] request)
    {
        try
        {
            // `InvokeAsync` yields an operation whose result is itself a task. The first await
            // waits for the dispatcher to run the lambda, and the second awaits the reply from
            // `RespondAsync`.
            return await await dispatcher.InvokeAsync(() => commands.RespondAsync(request));
        }
        catch (OperationCanceledException)
        {
            // A cancelled dispatcher operation is answered with the fixed error reply instead of
            // an exception.
            return ShuttingDown;
        }
    }

    /// <summary>
    /// The UTF-8 literal is copied into an array once and reused for every cancelled request.
    /// </summary>
    private static readonly byte[] ShuttingDown = "{\"ok\":false,\"error\":\"shutting down\"}"u8.ToArray();

    /// <summary>
    /// Resolved against the app's base directory, so it points at `recorder.exe` next to the
    /// running app.
    /// </summary>
    public static string HelperPath { get; } = Path.Combine(AppContext.BaseDirectory, "recorder.exe");
}

/// <summary>One way to reach a client connected over the socket.</summary>
public sealed record AgentConnectionChoice(AgentConnectionClient Client, string Title);
