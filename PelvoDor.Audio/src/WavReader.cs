using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace PelvoDor.Audio;

/// <summary>Reads 16-bit or 32-bit-float WAV files as floats.</summary>
public sealed class WavReader : IDisposable
{
    private readonly FileStream file;
    private readonly int bytesPerSample;
    private readonly bool isFloat;
    private long remainingBytes;

    /// <summary>Hertz.</summary>
    public int SampleRate { get; }

    /// <summary>Usually 1 or 2.</summary>
    public int Channels { get; }

    /// <summary>Whole frames in the data chunk; a partial frame at its end is not counted.</summary>
    public long Frames { get; }

    private byte[] scratch = [];

    /// <exception cref="InvalidDataException">Not a WAV file, or not 16-bit integer or 32-bit IEEE float PCM.</exception>
    public WavReader(string path)
    {
        // Read-write sharing so a file can be read while it is still being written.
        file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);

        try
        {
            Span<byte> riff = stackalloc byte[12];
            // A file shorter than 12 bytes throws EndOfStreamException, which is reported below as
            // not a WAV file.
            file.ReadExactly(riff);

            if(!riff[..4].SequenceEqual("RIFF"u8) || !riff[8..].SequenceEqual("WAVE"u8))
                throw new InvalidDataException("Not a WAV file.");

            int format = 0;
            int bits = 0;
            Span<byte> chunk = stackalloc byte[8];

            // Chunks are scanned until data; a file without a data chunk runs out and is reported
            // as not a WAV file.
            while(true)
            {
                file.ReadExactly(chunk);
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);

                if(chunk[..4].SequenceEqual("fmt "u8))
                {
                    byte[] fmt = new byte[size];
                    file.ReadExactly(fmt);

                    // Extensible format (65534) wraps the real one in its first two subtype bytes.
                    format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                    Channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                    SampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4));
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));

                    // The subtype's first two bytes sit at offset 24, after cbSize, valid bits and
                    // channel mask.
                    if(format == 65534 && fmt.Length >= 26)
                        format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));

                    // Chunks are padded to even lengths.
                    if(size % 2 == 1)
                        file.Position += 1;
                }
                else if(chunk[..4].SequenceEqual("data"u8))
                {
                    long available = file.Length - file.Position;
                    // A size of 0 or one past the end, as in a file still being written, means the
                    // rest of the file.
                    remainingBytes = size == 0 || size > available ? available : size;
                    break;
                }
                else
                {
                    file.Position += size + size % 2;
                }
            }

            isFloat = format == 3;
            // 2 or 4, as checked next.
            bytesPerSample = bits / 8;

            if((format != 1 || bits != 16) && (format != 3 || bits != 32) || Channels == 0)
                throw new InvalidDataException("Only 16-bit and float WAV files are supported.");

            // Whole frames only.
            Frames = remainingBytes / (bytesPerSample * Channels);
            // 1003 bytes of 16-bit stereo give 250 frames and 1000 bytes to read.
            remainingBytes = Frames * bytesPerSample * Channels;
        }
        catch(EndOfStreamException)
        {
            // The constructor is throwing, so nothing else will dispose the stream.
            file.Dispose();
            throw new InvalidDataException("Not a WAV file.");
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>Can return fewer frames than asked at the end of the file; then 0 after.</summary>
    public int Read(Span<float> interleaved)
    {
        // A trailing partial frame in the buffer is left untouched.
        int frames = interleaved.Length / Channels;
        // Long arithmetic so a large buffer can't overflow the byte count.
        int bytes = (int)Math.Min(remainingBytes, (long)frames * Channels * bytesPerSample);

        if(bytes == 0)
            return 0;

        if(scratch.Length < bytes)
            scratch = new byte[bytes];

        // ReadAtLeast handles short reads of a file that is still being written.
        int got = file.ReadAtLeast(scratch.AsSpan(0, bytes), bytes, throwOnEndOfStream: false);
        got -= got % (bytesPerSample * Channels);
        remainingBytes -= got;

        Span<byte> raw = scratch.AsSpan(0, got);

        if(isFloat)
        {
            MemoryMarshal.Cast<byte, float>(raw).CopyTo(interleaved);
        }
        else
        {
            Span<short> samples = MemoryMarshal.Cast<byte, short>(raw);

            // −32768 maps to −1, and 32767 to just under 1.
            for(int index = 0; index < samples.Length; index += 1)
                interleaved[index] = samples[index] / 32768f;
        }

        return got / (bytesPerSample * Channels);
    }

    public void Dispose() => file.Dispose();
}
