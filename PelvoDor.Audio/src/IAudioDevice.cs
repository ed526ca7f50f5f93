namespace PelvoDor.Audio;

/// <summary>An audio output device.</summary>
public interface IAudioDevice
{
    /// <summary>Frames the device can queue.</summary>
    int Capacity { get; }

    /// <summary>Called on the audio thread when it starts.</summary>
    void ThreadStarted();

    /// <summary>Called on the audio thread before it ends.</summary>
    void ThreadEnding();

    /// <summary>Opens the device.</summary>
    void Open();

    /// <summary>
    /// Pairs with Open.
    /// </summary>
    void Close();

    /// <summary>Whether the system's default output device has changed.</summary>
    bool DefaultHasChanged();

    /// <summary>Frames queued and not yet played.</summary>
    int QueuedFrames();

    /// <summary>Queues interleaved stereo frames.</summary>
    void Write(ReadOnlySpan<float> stereo);

    /// <summary>Starts playback.</summary>
    void Start();

    /// <summary>Stops playback.</summary>
    void Stop();

    /// <summary>Resets the device's state.</summary>
    void Reset();
}
