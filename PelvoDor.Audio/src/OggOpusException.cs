namespace PelvoDor.Audio;

/// <summary>An Ogg Opus file couldn't be read, written or interpreted; see
/// <see cref="OggOpusFailure"/>.</summary>
public sealed class OggOpusException : Exception
{
    /// <summary>The classification every call site switches over.</summary>
    public OggOpusFailure Failure { get; }

    /// <summary>
    /// Private, so instances come only from the factories below, each fixing the failure kind and a
    /// message; Opus's message also carries the codec error's own message.
    /// </summary>
    private OggOpusException(OggOpusFailure failure, string message, Exception? inner = null)
        : base(message, inner) => Failure = failure;

    /// <param name="step">The failed codec action.</param>
    /// <param name="inner">The codec's error.</param>
    public static OggOpusException Opus(string step, Exception inner) =>
        new(OggOpusFailure.Opus, $"The audio couldn't be compressed (Opus: {step}, {inner.Message}).", inner);

    /// <summary>The Ogg container couldn't be written.</summary>
    public static OggOpusException Ogg(string step) =>
        new(OggOpusFailure.Ogg, $"The audio file couldn't be written (Ogg: {step}).");

    /// <summary>Bytes the caller expected to be an Ogg Opus file aren't one.</summary>
    public static OggOpusException NotOggOpus() =>
        new(OggOpusFailure.NotOggOpus, "This isn't an Ogg Opus file.");

    /// <summary>An Ogg Opus file this decoder chooses not to interpret.</summary>
    public static OggOpusException Unsupported(string what) =>
        new(
            OggOpusFailure.Unsupported,
            $"This Ogg Opus file isn't supported ({what}).");
}
