using System.Buffers.Binary;
using System.Text;
using Concentus;
using Concentus.Enums;

namespace PelvoDor.Audio;

/// <summary>
/// Writes an Ogg Opus stream from interleaved float samples. The complement of
/// <see cref="OggOpusDecoder"/>, built on <see cref="OpusCodecFactory.CreateMultiStreamEncoder"/>.
/// Decoding an encoded file yields the input samples back only up to a small error, which is as
/// it should be: lossy audio.
/// </summary>
/// <remarks>One instance is one stream: not thread-safe, and not reusable after
/// <see cref="Finish"/>.</remarks>
public sealed class OggOpusEncoder : IDisposable
{
    /// <summary>
    /// Opus always encodes at 48 kHz (RFC 7845 §5.1); the <c>sample_rate</c> of an Ogg Opus file
    /// is an informational field.
    /// </summary>
    public const int SampleRate = 48000;

    /// <summary>20 ms at <see cref="SampleRate"/>: the frame every packet carries.</summary>
    public const int FrameSize = 960;

    private const int MappingFamilyOfIndependentStreams = 255;

    private const int PACKET_BUFFER_BYTES = 10208;

    private readonly int channels;
    private readonly IOpusMultiStreamEncoder encoder;
    private readonly FileStream file;
    private readonly OggPageWriter pages;
    private readonly int preSkip;
    private readonly int streams;
    private readonly int coupled;
    private readonly byte[] mapping;
    private readonly byte[] packetBuffer = new byte[PACKET_BUFFER_BYTES];
    private float[] carry;
    private int carryCount;
    private long framesIn;    // input frames received, not counting the head's padding
    private long framesOut;   // frames encoded so far
    private bool finished;    // Finish or Dispose ran

    /// <param name="path">The file to write; an existing file is replaced.</param>
    /// <param name="channels">1..8, which Opus mapping family 255 handles natively.</param>
    /// <param name="bitrate">Bits per second.</param>
    /// <exception cref="OggOpusException"/>
    public OggOpusEncoder(string path, int channels, int bitrate)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(channels, 8);
        this.channels = channels;
        // Room for four frames to start; ReserveCarry grows it.
        carry = new float[FrameSize * channels * 4];
        mapping = new byte[channels];

        try
        {
            encoder = OpusCodecFactory.CreateMultiStreamEncoder(
                SampleRate,
                channels,
                MappingFamilyOfIndependentStreams,
                out streams,
                out coupled,
                mapping,
                OpusApplication.OPUS_APPLICATION_VOIP);
            encoder.Bitrate = bitrate;
            encoder.UseVBR = true;
            encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
            encoder.Complexity = 10;
            encoder.MaxBandwidth = OpusBandwidth.OPUS_BANDWIDTH_WIDEBAND;

            // Written to the head as pre-skip so decoders drop the encoder's delay.
            preSkip = encoder.Lookahead;
        }
        catch (Exception error) when (error is not OggOpusException)
        {
            throw OggOpusException.Opus("create an encoder", error);
        }

        try
        {
            file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
            // Stream serial number, never zero.
            pages = new OggPageWriter(file, (uint)Random.Shared.Next(1, int.MaxValue));

            // Head and tags each go out on a page of their own at granule 0, flushed before any audio.
            pages.Add(Header(), 0, true, false);
            pages.WritePendingPages(true);
            pages.Add(Tags(), 0, false, false);
            pages.WritePendingPages(true);
        }
        catch
        {
            // The caller never gets the object, so what was opened is released here.
            file?.Dispose();
            encoder.Dispose();
            throw;
        }
    }

    /// <summary>Appends interleaved samples; their count isn't required to land on a frame
    /// boundary.</summary>
    /// <exception cref="OggOpusException"/>
    /// <exception cref="ObjectDisposedException"/>
    public void Append(ReadOnlySpan<float> interleaved)
    {
        ObjectDisposedException.ThrowIf(finished, this);
        AppendToCarry(interleaved);
        // Counts whole frames; the input is expected to be a multiple of the channel count.
        framesIn += interleaved.Length / channels;
        EncodeCarry(last: false);
    }

    /// <summary>
    /// Zero-pads the input to a whole frame past the encoder's lookahead, writes the end-of-stream
    /// page, and closes the file. The final granule position is the input length plus the
    /// pre-skip, so a decoder leaves out the encoder's delay and the padding.
    /// </summary>
    /// <exception cref="OggOpusException"/>
    public void Finish()
    {
        if (finished)
            return;

        // Rounds input plus pre-skip up to a whole frame, less what's already encoded or carried.
        // For example, 1000 frames in with pre-skip 312 gives 1920 − 1000 = 920 frames of silence.
        var pad = (framesIn + preSkip + FrameSize - 1) / FrameSize * FrameSize
            - framesOut * FrameSize - carryCount / channels; // frames short of the end
        if (pad < 0)
            pad = 0;
        AppendSilenceToCarry((int)pad * channels);
        EncodeCarry(last: true);
        pages.WritePendingPages(true);
        file.Dispose();
        encoder.Dispose();
        // Set only after closing, so if encoding throws, Dispose still releases the file and
        // encoder.
        finished = true;
    }

    /// <summary>Releases the file without finishing the stream.</summary>
    public void Dispose()
    {
        if (finished)
            return;

        // The file is left without an end-of-stream page.
        finished = true;
        file.Dispose();
        encoder.Dispose();
    }

    /// <summary>
    /// Encodes every complete frame in the carry, then shifts what's left to its start.
    /// </summary>
    private void EncodeCarry(bool last)
    {
        var perFrame = FrameSize * channels;
        // Where the decoded audio should end, in 48 kHz frames including the pre-skip.
        var intended = framesIn + preSkip;
        var start = 0;
        while (carryCount - start >= perFrame)
        {
            // After Finish's padding the carry holds whole frames, so the final pass marks
            // end-of-stream.
            var isLast = last && carryCount - start - perFrame < perFrame;

            int size;
            try
            {
                // Each packet is exactly one 960-frame block of every channel.
                size = encoder.EncodeMultistream(carry.AsSpan(start, perFrame), FrameSize, packetBuffer, packetBuffer.Length);
            }
            catch (Exception error)
            {
                throw OggOpusException.Opus("encode a frame", error);
            }

            if (size <= 0)
                throw OggOpusException.Opus("encode a frame", new InvalidDataException($"{size} bytes"));
            framesOut += 1;
            // The last packet's granule stops at the input's end, so the padding decodes as nothing.
            var granule = isLast
                ? Math.Min(framesOut * FrameSize, intended)
                : framesOut * FrameSize;
            // For example, 1000 frames with pre-skip 312 make two packets, the last at granule
            // min(1920, 1312) = 1312, so 1000 frames decode.
            pages.Add(packetBuffer.AsSpan(0, size), granule, false, isLast);
            pages.WritePendingPages(false);
            start += perFrame;
        }
        // Span.CopyTo handles the overlap of moving the remainder forward.
        carry.AsSpan(start, carryCount - start).CopyTo(carry);
        carryCount -= start;
    }

    private void AppendToCarry(ReadOnlySpan<float> samples)
    {
        ReserveCarry(samples.Length);
        samples.CopyTo(carry.AsSpan(carryCount));
        carryCount += samples.Length;
    }

    private void AppendSilenceToCarry(int count)
    {
        ReserveCarry(count);
        carry.AsSpan(carryCount, count).Clear();
        carryCount += count;
    }

    // Allocations beyond carry.Length are reserved in advance, not by exact size, in order to prevent
    // repeated allocations each time that an append must correct the capacity a marginal amount.
    private void ReserveCarry(int extra)
    {
        if (carryCount + extra <= carry.Length)
            return;
        Array.Resize(ref carry, Math.Max(carry.Length * 2, carryCount + extra));
    }

    /// <summary>
    /// The identification header (RFC 7845 §5.1): version 1, the channel count, the encoder's
    /// lookahead as pre-skip, the informational input rate, zero output gain, and family 255's
    /// stream counts and channel mapping.
    /// </summary>
    private byte[] Header()
    {
        // 19 fixed bytes, the stream and coupled counts, then one mapping byte per channel.
        var buffer = new byte[21 + channels];
        "OpusHead"u8.CopyTo(buffer);
        buffer[8] = 1; // version
        buffer[9] = (byte)channels;
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10), (ushort)preSkip);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12), SampleRate); // metadata only
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(16), 0); // output gain
        buffer[18] = MappingFamilyOfIndependentStreams;
        buffer[19] = (byte)streams;
        buffer[20] = (byte)coupled;
        mapping.CopyTo(buffer.AsSpan(21));

        return buffer;
    }

    private byte[] Tags()
    {
        var vendor = Encoding.UTF8.GetBytes(encoder.GetVersionString());
        // Signature, vendor length, vendor string, then the comment count.
        var buffer = new byte[12 + vendor.Length + 4];
        "OpusTags"u8.CopyTo(buffer);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(8), (uint)vendor.Length);
        vendor.CopyTo(buffer.AsSpan(12));
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12 + vendor.Length), 0); // zero comments
        return buffer;
    }
}
