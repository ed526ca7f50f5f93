using Concentus;

namespace PelvoDor.Audio;

/// <param name="Family">
/// The channel mapping family — 0 for mono and stereo; any other family carries its own stream
/// counts and channel mapping.
/// </param>
/// <param name="Channels">Total channel count.</param>
/// <param name="PreSkip">
/// The encoder's look-ahead, in 48 kHz samples: the first PreSkip decoded samples are padding.
/// </param>
/// <param name="Streams">Independent streams.</param>
/// <param name="Coupled">The leading streams that carry two channels each.</param>
/// <param name="Mapping">Output channel -> decoded channel numbers.</param>
public sealed record OggOpusInfo(
    int Channels,
    int PreSkip,
    byte Family,
    int Streams,
    int Coupled,
    IReadOnlyList<byte> Mapping);

/// <summary>
/// A decoded block of audio: interleaved samples and the number of frames they contain.
/// </summary>
public delegate void OggOpusSink(ReadOnlySpan<float> interleavedSamples, int frames);

/// <summary>
/// Decodes Ogg Opus files into interleaved 48 kHz float samples.
/// </summary>
public static class OggOpusDecoder
{
    /// <summary>Opus always decodes at 48 kHz, whatever sample rate the source used.</summary>
    private const int SampleRate = 48000;

    /// <summary>120 ms — the longest frame Opus supports.</summary>
    private const int LongestFrame = 5760;

    /// <param name="path">The file to decode.</param>
    /// <param name="sink">
    /// Receives each block of decoded PCM, with the pre-skip and the padding past the final
    /// granule left out.
    /// </param>
    /// <returns>The stream's mapping family and parameters.</returns>
    /// <exception cref="OggOpusException">The bytes aren't a supported Ogg Opus file, or Opus fails
    /// to decode them.</exception>
    public static OggOpusInfo Decode(string path, OggOpusSink sink)
    {
        // Set from the stream's first packet, which is always parsed as the head.
        OggOpusInfo? info = null;
        IOpusDecoder? single = null;
        IOpusMultiStreamDecoder? multistream = null;
        var pcm = Array.Empty<float>();
        var decoded = 0L;
        try
        {
            OggPageReader.Read(path, (page, packets) =>
            {
                for (var index = 0; index < packets.Count; index += 1)
                {
                    var packet = packets[index];
                    if (info is null)
                    {
                        info = ParseHeader(packet);
                        try
                        {
                            if (info.Family == 0)
                                single = OpusCodecFactory.CreateDecoder(SampleRate, info.Channels, null);
                            else
                                multistream = OpusCodecFactory.CreateMultiStreamDecoder(
                                    SampleRate, info.Channels, info.Streams, info.Coupled, [.. info.Mapping], null);
                        }
                        catch (Exception error)
                        {
                            throw OggOpusException.Opus("create a decoder", error);
                        }

                        // Room for the longest frame in every channel: 5760 × 2 = 11520 floats for
                        // stereo.
                        pcm = new float[LongestFrame * info.Channels];
                    }
                    else if (!packet.AsSpan().StartsWith("OpusTags"u8))
                    {
                        // Reached for every packet after the head except tags packets, which are
                        // skipped by their signature.
                        int frames;
                        try
                        {
                            frames = multistream is null
                                ? single!.Decode(packet, pcm, LongestFrame, false)
                                : multistream.DecodeMultistream(packet, pcm, LongestFrame, false);
                        }
                        catch (Exception error)
                        {
                            throw OggOpusException.Opus("decode a frame", error);
                        }

                        // A negative count is treated as a failure.
                        if (frames < 0)
                            throw OggOpusException.Opus("decode a frame", new InvalidDataException($"{frames}"));

                        // The pre-skip never counts as audio (RFC 7845 4.2), and anything decoded
                        // past the granule of a page's last packet is padding (RFC 7845 4.4).
                        var unskipped = 0;
                        var audible = frames;
                        // For example, PreSkip 312 and a first packet of 960 frames give unskipped
                        // 312 and audible 648.
                        if (decoded < info.PreSkip)
                        {
                            unskipped = (int)Math.Min(frames, info.PreSkip - decoded);
                            audible -= unskipped;
                        }

                        // Only a page's last packet ends at its granule; a granule of -1 means no
                        // packet ends on the page.
                        if (index == packets.Count - 1 && page.Granule >= 0)
                        {
                            // These are the frames of this packet, past the skipped ones, that lie
                            // before the granule. For example, granule 48000, decoded 47520 and
                            // 960 frames give end 480, so audible becomes 480.
                            var end = page.Granule - decoded - unskipped;
                            if (end < audible)
                                audible = (int)Math.Max(0, end);
                        }

                        // Counts skipped frames too, since granules count from the stream's start,
                        // pre-skip included.
                        decoded += frames;
                        if (audible > 0)
                            sink(pcm.AsSpan(unskipped * info.Channels, audible * info.Channels), audible);
                    }
                }
            });
        }
        finally
        {
            // Runs even when the sink throws.
            single?.Dispose();
            multistream?.Dispose();
        }

        // A file with no packets at all never sets info.
        return info ?? throw OggOpusException.NotOggOpus();
    }

    /// <summary>
    /// The stream's play time in seconds — the final granule less the pre-skip over 48 kHz. Reads
    /// pages without decoding a frame.
    /// </summary>
    /// <returns>The duration, or null when the file can't be read, has no head packet, or carries
    /// no page granule.</returns>
    /// <remarks>
    /// A granule that doesn't cover the pre-skip clamps to a zero duration rather than going
    /// negative.
    /// </remarks>
    public static double? Duration(string path)
    {
        int? preSkip = null;
        var last = -1L;
        try
        {
            OggPageReader.Read(path, (page, packets) =>
            {
                // Only the first packet seen is parsed as the head.
                if (preSkip is null && packets.Count > 0)
                    preSkip = ParseHeader(packets[0]).PreSkip;
                // Pages with granule -1 never raise the maximum.
                if (page.Granule > last)
                    last = page.Granule;
            });
        }
        catch (Exception error) when (error is OggOpusException or IOException or UnauthorizedAccessException)
        {
            // Only read and format failures yield null; other exceptions propagate.
            return null;
        }

        // For example, last granule 48312 and pre-skip 312 give 48000 / 48000 = 1 second.
        return preSkip is { } skip && last >= 0 ? Math.Max(0L, last - skip) / (double)SampleRate : null;
    }

    /// <summary>
    /// Extracts the fields every decode needs from the identification header, per RFC 7845 §5.1.
    /// </summary>
    /// <returns>The head packet's fields.</returns>
    /// <exception cref="OggOpusException"><see cref="OggOpusFailure.NotOggOpus"/> if the packet
    /// doesn't start with the "OpusHead" signature, or <see cref="OggOpusFailure.Unsupported"/> when
    /// it declares no channels, more than two channels in family 0, or is too short for its stream
    /// counts and channel mapping.</exception>
    internal static OggOpusInfo ParseHeader(byte[] packet)
    {
        if (packet.Length < 19 || !packet.AsSpan().StartsWith("OpusHead"u8))
            throw OggOpusException.NotOggOpus();

        var channels = packet[9];
        // Little-endian 16-bit, so at most 65535.
        var preSkip = packet[10] | (packet[11] << 8);
        var family = packet[18];
        if (channels == 0)
            throw OggOpusException.Unsupported("no channels");

        if (family == 0)
        {
            if (channels > 2)
                throw OggOpusException.Unsupported($"{channels} channels in family 0");
            // Family 0 has no mapping table: one stream, coupled when stereo, channels in order.
            IReadOnlyList<byte> mapping = channels == 1 ? [0] : [0, 1];
            return new OggOpusInfo(channels, preSkip, 0, 1, channels - 1, mapping);
        }

        // 21 fixed bytes, then one mapping byte per channel.
        if (packet.Length < 21 + channels)
            throw OggOpusException.Unsupported("truncated header");

        return new OggOpusInfo(
            channels,
            preSkip,
            family,
            packet[19],
            packet[20],
            packet.AsMemory(21, channels).ToArray());
    }
}
