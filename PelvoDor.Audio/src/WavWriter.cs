using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace PelvoDor.Audio;

/// <summary>Writes 16-bit PCM WAV files. The header's size fields are placeholders until <see cref="Finish"/> fills them in.</summary>
public sealed class WavWriter : IDisposable
{
    private const int HeaderBytes = 44;
    private const int BytesPerSample = 2;
    private readonly FileStream file;
    private readonly int channels;
    private readonly int sampleRate;
    private long dataBytes;
    private bool finished;

    /// <param name="sampleRate">Hertz.</param>
    /// <param name="channels">1 (mono) or 2 (interleaved stereo).</param>
    public WavWriter(string path, int sampleRate, int channels)
    {
        this.sampleRate = sampleRate;
        this.channels = channels;
        // Create replaces an existing file; FileShare.Read lets a reader follow the file while it
        // is being written.
        file = new(path, FileMode.Create, FileAccess.Write, FileShare.Read, 65536);
        // Zero sizes until Finish, which WavReader takes to mean the rest of the file.
        file.Write(Header(0));
    }

    /// <summary>Appends samples in time order.</summary>
    /// <param name="interleaved">Samples to append; channels are interleaved, so its length must be a whole number of frames.</param>
    public void Write(ReadOnlySpan<short> interleaved)
    {
        // Samples are written as they lie in memory, and RIFF wants them little-endian.
        if(!BitConverter.IsLittleEndian)
            throw new PlatformNotSupportedException();

        ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(interleaved);
        file.Write(bytes);
        // Counts bytes, two per sample.
        dataBytes += bytes.Length;
    }

    /// <summary>Flushes buffered data to the file.</summary>
    public void Flush() => file.Flush();

    /// <summary>Fills in the size fields and closes the file. Safe to call twice (later calls do nothing) and required: without it the file's lengths are wrong.</summary>
    public void Finish()
    {
        if(finished)
            return;

        finished = true;
        // Overwrites the placeholder in place; the data is left as written.
        file.Position = 0;
        file.Write(Header(dataBytes));
        file.Dispose();
    }

    public void Dispose() => Finish();

    /// <summary>A header for <paramref name="bytes"/> of data as it would be if the file ended there, so <see cref="Finish"/> needs no second pass over it.</summary>
    /// <remarks>Clamped so the sizes fit in 32 bits: 16-bit 48 kHz stereo gets there after about 6.2 hours.</remarks>
    private byte[] Header(long bytes)
    {
        // With data clamped this way, data + 36 still fits in a uint.
        uint data = (uint)Math.Min(bytes, uint.MaxValue - HeaderBytes);
        byte[] header = new byte[HeaderBytes];

        "RIFF"u8.CopyTo(header);
        // The RIFF size leaves out the 8 bytes of "RIFF" and the size field itself: 1000 data
        // bytes give 1036.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), data + HeaderBytes - 8);
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 16);
        // Format tag 1 is integer PCM.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), (uint)sampleRate);
        // Byte rate: 48000 Hz stereo gives 192000.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), (uint)(sampleRate * channels * BytesPerSample));
        // Bytes per frame: 4 for stereo.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), (ushort)(channels * BytesPerSample));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), 16);
        "data"u8.CopyTo(header.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), data);
        return header;
    }
}
