using System.Runtime.InteropServices;

namespace PelvoDor.Audio;

/// <summary>
/// Converts interleaved PCM in any of the 16-bit / 32-bit int / 32-bit float formats to mono 32-bit
/// float.
/// </summary>
public static class MonoConverter
{
    /// <summary>
    /// Convert relies on these checks: any integer format that isn't 16 bits is read as 32-bit int.
    /// </summary>
    public static bool CanConvert(PcmFormat format) =>
        format.Channels > 0
        && format.SampleRate > 0
        && (format is { IsFloat: true, BitsPerSample: 32 }
            || (!format.IsFloat && format.BitsPerSample is 16 or 32));

    /// <summary>
    /// Converts <paramref name="interleaved"/> into <paramref name="mono"/>, filling the span — one
    /// float per frame. The channels are averaged, or only the first one is taken for
    /// <see cref="Downmix.First"/>.
    /// </summary>
    public static void Convert(ReadOnlySpan<byte> interleaved, PcmFormat format, Downmix downmix, Span<float> mono)
    {
        var channels = format.Channels;
        var used = downmix == Downmix.First ? 1 : channels;
        // interleaved must hold mono.Length × channels samples; for example, 480 stereo 16-bit
        // frames need 1920 bytes.
        var samples = mono.Length;
        // The loops accumulate with +=, so the output has to start at zero.
        mono.Clear();
        // Bit depth decides how each sample is decoded, not how it's summed.
        if (format.IsFloat)
        {
            var source = MemoryMarshal.Cast<byte, float>(interleaved);
            for (var channel = 0; channel < used; channel += 1)
            {
                for (var i = 0; i < samples; i += 1)
                    mono[i] += source[i * channels + channel];
            }
        }
        else if (format.BitsPerSample == 16)
        {
            // Dividing by 32768 maps -32768..32767 onto -1 to just under 1.
            var source = MemoryMarshal.Cast<byte, short>(interleaved);
            for (var channel = 0; channel < used; channel += 1)
            {
                for (var i = 0; i < samples; i += 1)
                    mono[i] += source[i * channels + channel] / 32768f;
            }
        }
        else
        {
            var source = MemoryMarshal.Cast<byte, int>(interleaved);
            for (var channel = 0; channel < used; channel += 1)
            {
                for (var i = 0; i < samples; i += 1)
                    mono[i] += source[i * channels + channel] / 2147483648f;
            }
        }

        if (used > 1)
        {
            // Scaling once after summing averages the channels: 0.5 and -0.5 give 0.
            var scale = 1f / used;
            for (var i = 0; i < samples; i += 1)
                mono[i] *= scale;
        }
    }
}
