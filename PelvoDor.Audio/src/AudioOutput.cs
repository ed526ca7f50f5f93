namespace PelvoDor.Audio;

/// <summary>
/// The player's output loop: a thread that keeps the device's queue topped up from the source while playing.
/// The device is only touched on that thread; the source is read there and, for a flush, by the caller, never both at once.
/// </summary>
public sealed class AudioOutput : IDisposable
{
    /// <summary>How often the queue is topped up while playing.</summary>
    private static readonly TimeSpan RefillInterval = TimeSpan.FromMilliseconds(10);

    private readonly object gate = new();
    private readonly StereoFrames source;
    private readonly IAudioDevice device;
    private Thread? thread;
    private bool running;
    private bool playing;
    private bool reset;
    private bool disposed;
    private int queued;

    public AudioOutput(StereoFrames source, IAudioDevice device)
    {
        this.source = source;
        this.device = device;
    }

    /// <summary>Called on the audio thread once the source has run out and the device has played all it held.</summary>
    public Action? OnEnded { get; set; }

    /// <summary>Called on the audio thread when the device fails; playback stops, and Play tries again.</summary>
    public Action<Exception>? OnFailure { get; set; }

    /// <summary>Frames read from the source and not yet heard.</summary>
    public int QueuedFrames
    {
        get { lock (gate) return queued; }
    }

    public void Play()
    {
        lock (gate)
        {
            if (disposed) return;
            playing = true;
            if (!running)
            {
                running = true;
                thread = new Thread(Run) { IsBackground = true, Name = "audio output" };
                thread.Start();
            }
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>Stops the device; what it holds stays queued and plays on Play.</summary>
    public void Pause()
    {
        lock (gate)
        {
            playing = false;
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>Drops what is queued and runs <paramref name="whileEmpty"/> (a seek) before anything more is read.</summary>
    public void Flush(Action whileEmpty)
    {
        lock (gate)
        {
            whileEmpty();
            reset = running;
            queued = 0;
            Monitor.PulseAll(gate);
        }
    }

    public void Dispose()
    {
        Thread? ending;
        lock (gate)
        {
            disposed = true;
            playing = false;
            ending = thread;
            Monitor.PulseAll(gate);
        }
        if (ending != null && ending != Thread.CurrentThread)
            ending.Join();
    }

    private void Run()
    {
        Exception? failure = null;
        try
        {
            device.ThreadStarted();
            try
            {
                device.Open();
                try
                {
                    Loop();
                }
                finally
                {
                    device.Close();
                }
            }
            finally
            {
                device.ThreadEnding();
            }
        }
        catch (Exception error)
        {
            failure = error;
        }
        lock (gate)
        {
            running = false;
            if (failure != null)
                playing = false;
        }
        if (failure != null)
            OnFailure?.Invoke(failure);
    }

    private void Loop()
    {
        var buffer = Array.Empty<float>();
        var started = false;
        var ending = false;
        while (true)
        {
            var ended = false;
            lock (gate)
            {
                if (disposed) return;
                if (reset)
                {
                    device.Stop();
                    device.Reset();
                    started = false;
                    ending = false;
                    reset = false;
                }
                if (!playing)
                {
                    if (started) device.Stop();
                    started = false;
                    Monitor.Wait(gate);
                    continue;
                }
                if (device.DefaultHasChanged())
                {
                    // Follows the new default device; what the old one held is lost.
                    device.Close();
                    device.Open();
                    started = false;
                }

                var free = device.Capacity - device.QueuedFrames();
                if (!ending && free > 0)
                {
                    if (buffer.Length < free * PlaybackSource.Channels) buffer = new float[free * PlaybackSource.Channels];
                    var frames = source(buffer.AsSpan(0, free * PlaybackSource.Channels));
                    if (frames > 0) device.Write(buffer.AsSpan(0, frames * PlaybackSource.Channels));
                    // A short read only happens at the end of the source.
                    ending = frames < free;
                }
                queued = device.QueuedFrames();
                if (!started && queued > 0)
                {
                    device.Start();
                    started = true;
                }
                if (ending && queued == 0)
                {
                    if (started) device.Stop();
                    started = false;
                    ending = false;
                    playing = false;
                    ended = true;
                }
                else
                    Monitor.Wait(gate, RefillInterval);
            }
            if (ended) OnEnded?.Invoke();
        }
    }
}
