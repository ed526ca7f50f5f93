using System.IO.Pipes;

namespace PelvoDor.Core;

/// <summary>Server half of the app's local socket protocol: accepts helper connections, rejecting peers that aren't the same user.</summary>
public sealed class AgentSocketServer(string name, Func<byte[], Task<byte[]>> handler)
{
    /// <summary>
    /// How long any single read or write may take. Every peer with the user's token can
    /// connect, so this bounds how long a silent one can hold a pipe slot: the async API
    /// observes cancellation and abandons the stalled operation on every platform.
    /// </summary>
    public TimeSpan IoTimeout { get; init; } = AgentSocket.IoTimeout;

    /// <summary>
    /// The gate guards listening and openPipes. Pipes are disposed under it so the count and the
    /// live instances stay in step.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// This caps connections being served at once. Each slot is released in ServeAndClose's finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim openSlots = new(AgentSocket.OpenSlots);
    private CancellationTokenSource? listening;
    private int openPipes;

    public bool IsListening { get { using (gate.EnterScope()) return listening is not null; } }

    /// <summary>
    /// Calling Start while already listening does nothing. Open re-enters the gate, which Lock
    /// allows on the same thread. If Open throws here, Start throws and listening stays null.
    /// </summary>
    public void Start()
    {
        NamedPipeServerStream first;
        CancellationToken stopping;
        // On Unix the name is the socket's path (AgentSocket.UnixPath), whose folder may not exist yet.
        if (Path.IsPathRooted(name))
            Directory.CreateDirectory(Path.GetDirectoryName(name)!);
        using (gate.EnterScope())
        {
            if (listening is not null)
                return;
            first = Open();
            listening = new CancellationTokenSource();
            stopping = listening.Token;
            // The loop gets this start's token, so a later Stop/Start pair never hands it a newer
            // token.
            _ = Task.Run(() => AcceptLoop(first, stopping));
        }
    }

    /// <summary>
    /// Only cancels the accept loop. Connections already being served finish or hit their timeouts.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? toCancel;
        using (gate.EnterScope())
        {
            toCancel = listening;
            listening = null;
        }
        toCancel?.Cancel();
    }

    private NamedPipeServerStream Open()
    {
        using (gate.EnterScope())
        {
            // First-instance only for the first pipe; the next is created as soon as a
            // client connects, so a second prompt caller doesn't wait on this one.
            var options = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
            // FirstPipeInstance makes creation fail when another process already owns the name. A
            // second app instance therefore can't serve this pipe.
            if (openPipes == 0)
                options |= PipeOptions.FirstPipeInstance;
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, options);
            openPipes++;
            return pipe;
        }
    }

    /// <summary>Opening the next pipe instance can fail; treat that like any other accept failure and stop listening.</summary>
    private NamedPipeServerStream? OpenNext(CancellationToken stopping)
    {
        try
        {
            return Open();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            using (gate.EnterScope())
            {
                // Listening is cleared only if it still belongs to this loop. A newer Start's
                // state is left alone.
                if (listening is { } current && current.Token == stopping)
                    listening = null;
            }
            return null;
        }
    }

    private void Close(NamedPipeServerStream pipe)
    {
        using (gate.EnterScope())
        {
            pipe.Dispose();
            openPipes--;
        }
    }

    private async Task AcceptLoop(NamedPipeServerStream first, CancellationToken stopping)
    {
        var pipe = first;
        while (true)
        {
            try
            {
                // Cancelling this wait is how Stop ends the loop, closing the unconnected pipe.
                await pipe.WaitForConnectionAsync(stopping);
            }
            catch (OperationCanceledException)
            {
                Close(pipe);
                break;
            }
            catch (IOException)
            {
                // The wait failed; carry on with a fresh pipe, and give up rather than
                // spin when even that can't be opened.
                var retry = OpenNext(stopping);
                // The replacement opens before the failed pipe closes. That keeps an instance of
                // the name open throughout and openPipes above zero.
                Close(pipe);
                if (retry is null)
                    break;
                pipe = retry;
                continue;
            }
            var client = pipe;
            // The next instance opens before waiting for a slot, so a new client can connect while
            // all slots are busy. It is read only once a slot frees.
            var next = OpenNext(stopping);
            // Answering here would stall accepting while the owner works.
            try
            {
                // With OpenSlots connections in service, accepting pauses here.
                await openSlots.WaitAsync(stopping);
            }
            catch (OperationCanceledException)
            {
                // Stopped while waiting for a slot: the connected client is closed unanswered.
                Close(client);
                if (next is not null)
                    Close(next);
                break;
            }
            // Not awaited. ServeAndClose now owns the client pipe and the slot.
            _ = Task.Run(() => ServeAndClose(client));
            // OpenNext failed and has already cleared listening, so the loop ends after handing
            // off this client.
            if (next is null)
                break;
            pipe = next;
        }
    }

    private async Task ServeAndClose(NamedPipeServerStream client)
    {
        try
        {
            await Serve(client);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // The peer hung up or stalled past its deadline mid-response; there's no one to hear it.
        }
        finally
        {
            Close(client);
            // The slot is released only after the pipe is closed, so slots never outnumber pipes
            // being served.
            openSlots.Release();
        }
    }

    private async Task Serve(NamedPipeServerStream client)
    {
        var request = await ReadRequest(client);
        // A peer that sent nothing before closing or timing out gets no reply.
        if (request.Length == 0)
            return;
        var response = await handler(request);
        // The write deadline starts after the handler returns; handler time is not bounded here.
        using var responseLimit = new CancellationTokenSource(IoTimeout);
        // The reply ends with a newline, matching the request framing.
        await client.WriteAsync(response.Append((byte)0x0A).ToArray(), responseLimit.Token);
        await client.FlushAsync(responseLimit.Token);
    }

    /// <summary>
    /// Reads one request line, capped at <see cref="AgentSocket.RequestLimit"/>: a peer with
    /// the user's token could otherwise grow an unterminated line until the owner is out of memory.
    /// Whatever arrives is answered. The handler rejects what isn't a command, and leaves at a
    /// line that merely ran long.
    /// </summary>
    private async Task<byte[]> ReadRequest(Stream client)
    {
        // The timeout bounds the whole request read rather than each chunk, so a peer
        // trickling bytes is still cut off IoTimeout after it started.
        using var limit = new CancellationTokenSource(IoTimeout);
        using var request = new MemoryStream();
        var buffer = new byte[16 * 1024];
        try
        {
            // Length is checked before each read, so one chunk can carry the request past the
            // limit.
            while (request.Length < AgentSocket.RequestLimit)
            {
                var read = await client.ReadAsync(buffer, limit.Token);
                if (read <= 0)
                    break;
                request.Write(buffer, 0, read);
                // Reading stops at the first chunk containing a newline. Bytes after the newline
                // in that chunk stay in the request.
                if (buffer.AsSpan(0, read).Contains((byte)0x0A))
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            // Half a request is answered too, with the parse error the helper would show.
        }
        // After a timeout or I/O error, whatever already arrived is returned.
        return request.ToArray();
    }
}
