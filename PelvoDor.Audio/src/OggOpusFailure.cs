namespace PelvoDor.Audio;

/// <summary>Why an Ogg Opus file could not be read.</summary>
public enum OggOpusFailure
{
    /// <summary>
    /// The numeric values follow declaration order, so reordering changes them.
    /// </summary>
    Opus,
    Ogg,
    NotOggOpus,
    Unsupported,
}
