namespace PelvoDor.Audio;

/// <summary>
/// Extracts one channel of an Ogg Opus file as a mono Ogg Opus file.
/// </summary>
public static class OggOpusChannels
{
    /// <summary>Bits per second of the extracted mono stream.</summary>
    private const int EXTRACT_BITRATE = 12000;

    /// <summary>
    /// Reads <paramref name="source"/>'s channel <paramref name="index"/> and encodes it to
    /// <paramref name="destination"/> as mono.
    /// </summary>
    /// <exception cref="OggOpusException"/>
    public static void Extract(string source, int index, string destination)
    {
        // The using is scoped to the try, so the encoder has closed the file before the catch
        // deletes it.
        try
        {
            using var encoder = new OggOpusEncoder(destination, channels: 1, EXTRACT_BITRATE);

            var mono = Array.Empty<float>();
            OggOpusDecoder.Decode(source, (samples, frames) =>
            {
                // The decoder calls the sink only with frames above zero, so this never divides by
                // zero.
                var channels = samples.Length / frames;
                if (index >= channels)
                    throw OggOpusException.Unsupported($"no channel {index}");

                // Grows only and is reused across blocks.
                if (mono.Length < frames)
                    mono = new float[frames];
                for (var i = 0; i < frames; i += 1)
                    mono[i] = samples[i * channels + index];
                encoder.Append(mono.AsSpan(0, frames));
            });

            encoder.Finish();
        }
        catch
        {
            // No partial file is left behind.
            File.Delete(destination);
            throw;
        }
    }
}
