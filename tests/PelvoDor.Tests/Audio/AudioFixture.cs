using PelvoDor.Audio;

namespace PelvoDor.Tests.Audio;

// Audio made in code, in a temporary folder removed afterwards.
public abstract class AudioFixture : IDisposable
{
    protected const int Rate = 48_000;
    protected readonly string Folder = Directory.CreateTempSubdirectory("pelvodor-audio-").FullName;

    public virtual void Dispose() => Directory.Delete(Folder, true);

    protected string PathOf(string name) => Path.Combine(Folder, name);

    // Speech-like: uniform noise, silent outside [from, to) seconds.
    protected static float[] Noise(double seconds, float amplitude, double from = 0, double to = double.MaxValue, int seed = 1)
    {
        var random = new Random(seed);
        var samples = new float[(int)(seconds * Rate)];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = i >= from * Rate && i < to * Rate ? amplitude * (random.NextSingle() * 2 - 1) : 0;
        return samples;
    }

    protected static string EncodeStereo(string path, float[] left, float[] right)
    {
        var interleaved = new float[left.Length * 2];
        for (var i = 0; i < left.Length; i++)
            (interleaved[i * 2], interleaved[i * 2 + 1]) = (left[i], right[i]);
        using var encoder = new OggOpusEncoder(path, 2, RecordingFile.OpusBitrate);
        encoder.Append(interleaved);
        encoder.Finish();
        return path;
    }

    // Each channel of a decoded file.
    protected static float[][] Decode(string path)
    {
        var channels = new List<float>[0];
        OggOpusDecoder.Decode(path, (samples, frames) =>
        {
            var count = samples.Length / frames;
            if (channels.Length == 0) channels = Enumerable.Range(0, count).Select(_ => new List<float>()).ToArray();
            for (var i = 0; i < frames * count; i++)
                channels[i % count].Add(samples[i]);
        });
        return channels.Select(list => list.ToArray()).ToArray();
    }

    protected static float Rms(ReadOnlySpan<float> samples) => Decibels.Rms(samples);
}
