using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>
/// Client half of the app's local socket protocol: connects (launching the app if
/// allowed) and exchanges <see cref="Commands"/> requests. Used by the CLI and MCP
/// helpers.
/// </summary>
public sealed class AgentSocketClient(string name, Action? launch = null)
{
    /// <summary>How long to wait between attempts to reach the launched app.</summary>
    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Connection attempts after the launch, one <see cref="RetryInterval"/> apart: about eight seconds.</summary>
    public int Retries { get; init; } = 40;

    /// <summary>The pipe server accepts a single pending connection at a time, so a connect can time out transiently while a previous connection is still finishing.</summary>
    public Stream? Connect()
    {
        // CurrentUserOnly means the pipe connects only to a server running as the same user.
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        try
        {
            // The connect waits at most one RetryInterval. Timeout, I/O and access errors all mean
            // "not reachable yet" and return null so the caller can retry.
            pipe.Connect(RetryInterval);
            return pipe;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            return null;
        }
    }

    /// <summary>Connects, launching the app when it isn't running.</summary>
    public Stream ConnectLaunchingIfNeeded()
    {
        // Try first, so a running app isn't launched again.
        if (Connect() is { } existing)
            return existing;
        launch?.Invoke();
        // Each attempt is spaced from its own start, so time spent in Connect counts toward the
        // interval: 40 × 200 ms ≈ 8 s. A timed-out connect already used its whole interval and
        // skips the sleep.
        for (var attempt = 0; attempt < Retries; attempt++)
        {
            var start = Stopwatch.GetTimestamp();
            if (Connect() is { } connected)
                return connected;
            var remaining = RetryInterval - Stopwatch.GetElapsedTime(start);
            if (remaining > TimeSpan.Zero)
                Thread.Sleep(remaining);
        }
        // Without a launch delegate the loop still waits the full retry window before failing.
        throw new AppError(NotAccepting);
    }

    public const string NotAccepting =
        "PelvoDor isn't accepting agent commands. Open the app, go to Settings › Advanced › AI agents, and turn on “Allow AI agents to control this app”.";

    public JsonElement Send(string command, IReadOnlyDictionary<string, object?> arguments, string client)
    {
        using var pipe = ConnectLaunchingIfNeeded();
        var request = new Dictionary<string, object?>
        {
            ["command"] = command,
            ["args"] = arguments,
            ["client"] = client,
        };
        try
        {
            // A request is a single line ended by "\n", which is the server's framing. Compact
            // JSON escapes newlines inside strings, so the payload has none of its own.
            pipe.Write(Encoding.UTF8.GetBytes(JsonText.Compact(request) + "\n"));
            pipe.Flush();
        }
        catch (IOException)
        {
            throw new AppError("Lost the connection to the app.");
        }
        using var reply = new MemoryStream();
        try
        {
            // The reply is read until the server closes; its trailing newline is not used as a
            // terminator.
            pipe.CopyTo(reply);
        }
        catch (IOException)
        {
            // The server answered and disconnected; the reply is whatever made it across.
        }
        var element = JsonRead.Object(reply.ToArray()) ?? throw new AppError("The app sent an unreadable reply.");
        // A null "ok" flag counts as failure.
        if (!JsonRead.Flag(element, "ok").GetValueOrDefault())
            throw new AppError(JsonRead.Str(element, "error") ?? "The command failed.");
        // Success without a "result" yields an empty object rather than null.
        return JsonRead.Member(element, "result") ?? JsonRead.EmptyObject;
    }
}

/// <summary>An error shown to the user of a helper command.</summary>
public sealed class AppError(string message) : Exception(message);
