using System.Runtime.InteropServices;

namespace PelvoDor.Audio;

/// <summary>
/// Peak columns of a recording, and the bars drawn from them.
/// </summary>
public static class Waveform
{
    /// <summary>Lanes in a measurement: one per stored channel; a mono file fills both from its one channel.</summary>
    public const int Lanes = 2;

    /// <summary>
    /// A new pair on each access, so callers may fill or keep it.
    /// </summary>
    public static float[][] Empty => [[], []];

    /// <summary>One minute of audio per worker.</summary>
    private const int FramesPerWorker = 60 * 48000;

    /// <summary>The most workers one measurement uses.</summary>
    private const int MostWorkers = 4;

    /// <summary>
    /// 200 ms at 48 kHz per read.
    /// </summary>
    private const int ChunkFrames = 9600;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);


    /// <summary>The peak absolute sample per column and lane of an Ogg Opus file; <see cref="Empty"/> when it can't be read or the measurement is canceled.</summary>
    /// <param name="bins">Columns to measure.</param>
    public static float[][] Peaks(string path, int bins, CancellationToken cancellation = default,
        Action<float[][]>? onProgress = null) =>
        Peaks(path, bins, cancellation, onProgress, ProgressInterval);

    /// <summary>How many of <paramref name="bars"/> count as played at <paramref name="progress"/> (0 to 1).</summary>
    public static int PlayedBars(int bars, double progress) =>
        // ceil, so a bar lights the instant playback enters it.
        !(progress > 0) ? 0 : (int)Math.Min(bars, Math.Ceiling(progress * bars));

    /// <summary>The highest peak among the columns that <paramref name="bar"/> of <paramref name="bars"/> covers.</summary>
    public static float BarPeak(IReadOnlyList<float> peaks, int bar, int bars)
    {
        // Long arithmetic so bar × count can't overflow; 100 columns in 30 bars give bar 0 columns
        // 0–2 and bar 1 columns 3–5.
        int first = (int)((long)bar * peaks.Count / bars);
        // At least one column per bar when bars outnumber columns, and none when there are no
        // columns.
        int last = Math.Min(peaks.Count, Math.Max(first + 1, (int)((long)(bar + 1) * peaks.Count / bars)));
        float max = 0;

        for(int column = first; column < last; column += 1) max = Math.Max(max, peaks[column]);
        return max;
    }

    /// <summary>A bar's height in a lane: the square root of its peak, at least 2.</summary>
    public static double BarHeight(float peak, double laneHeight) =>
        !(peak > 0) ? 2 : Math.Max(2, Math.Sqrt(Math.Min(peak, 1)) * laneHeight);

    /// <summary>
    /// Parallel.For wraps worker failures in an AggregateException; the measurement comes back
    /// empty only when every inner failure is expected.
    /// </summary>
    private static bool IsExpected(Exception error) => error switch
    {
        AggregateException group => group.InnerExceptions.All(IsExpected),
        OggOpusException or IOException or UnauthorizedAccessException or OperationCanceledException => true,
        _ => false,
    };

    internal static float[][] Peaks(string path, int bins, CancellationToken cancellation,
        Action<float[][]>? onProgress, TimeSpan progressInterval)
    {
        int workers;
        float[][] peaks;
        double framesPerBin;
        long length;
        Progress? progress;

        try
        {
            // Opened only to get the length, and closed before the workers open their own streams.
            using(OggOpusStream audio = new(path))
                length = audio.Length;

            if(length <= 0 || bins <= 0)
                return Empty;

            peaks = [new float[bins], new float[bins]];
            // At least one frame per column: 480000 frames in 1000 columns gives 480 each.
            framesPerBin = Math.Max(1, (double)length / bins);
            // One worker per full minute, from 1 up to the lower of 4 and the core count: ten
            // minutes on eight cores uses 4, ninety seconds uses 1.
            workers = (int)Math.Clamp(length / FramesPerWorker, 1, Math.Min(MostWorkers, Environment.ProcessorCount));
            progress = onProgress is null ? null : new(peaks, onProgress, progressInterval);

            // Each worker opens its own stream and owns a contiguous range of columns.
            Parallel.For(0, workers, new() { CancellationToken = cancellation, MaxDegreeOfParallelism = workers }, worker =>
            {
                // 1000 columns over 3 workers: 0–332, 333–665 and 666–999.
                int first = (int)((long)bins * worker / workers);
                int end = (int)((long)bins * (worker + 1) / workers);

                Measure(path, peaks, framesPerBin, first, end, length, cancellation, progress);
            });

            return peaks;
        }
        catch(Exception error) when(IsExpected(error))
        {
            return Empty;
        }
    }

    /// <summary>Measures the columns from <paramref name="firstBin"/> up to <paramref name="endBin"/> with its own stream; no other worker writes them.</summary>
    private static void Measure(string path, float[][] peaks, double framesPerBin, int firstBin, int endBin, long length,
        CancellationToken cancellation, Progress? progress)
    {
        // A worker with no columns has nothing to do.
        if(endBin <= firstBin)
            return;

        int bins = peaks[0].Length;

        // First bin's start frame, or zero for the file's start.
        // Last bin carries the audio's end, because flooring drops the tail.
        long first = firstBin == 0 ? 0 : (long)Math.Ceiling(firstBin * framesPerBin);
        // ceil(bin × framesPerBin) is the first frame that floors into that bin, so neighbouring
        // workers split the frames with neither gap nor overlap.
        long end = endBin == bins ? length : (long)Math.Ceiling(endBin * framesPerBin);

        using OggOpusStream stream = new(path);
        int channels = stream.Channels;
        float[] chunk = new float[ChunkFrames * channels];

        stream.Seek(first);
        long position = first;

        while(position < end)
        {
            cancellation.ThrowIfCancellationRequested();

            int read = stream.Read(chunk.AsSpan(0, (int)Math.Min(ChunkFrames, end - position) * channels));

            // The file ended early; the columns keep what was seen.
            if(read == 0)
                return;

            for(int frame = 0; frame < read; frame += 1)
            {
                // Clamped so rounding at a range edge can't write another worker's column.
                int bin = Math.Clamp((int)((position + frame) / framesPerBin), firstBin, endBin - 1);

                for(int lane = 0; lane < Lanes; lane += 1)
                {
                    // A mono file feeds both lanes from channel 0; channels past the second are
                    // ignored.
                    float value = Math.Abs(chunk[(frame * channels) + Math.Min(lane, channels - 1)]);

                    // No lock: each column has only one writer.
                    if(value > peaks[lane][bin]) peaks[lane][bin] = value;
                }
            }

            position += read;
            progress?.Report();
        }
    }

    /// <summary>Rate-limits progress reports, handing the callback copies of the columns.</summary>
    private sealed class Progress(float[][] peaks, Action<float[][]> onProgress, TimeSpan interval)
    {
        private readonly object gate = new();
        /// <summary>
        /// The first report comes one interval after measuring starts.
        /// </summary>
        private long lastReport = Environment.TickCount64;
        public void Report()
        {
            // Serialises the workers, so the callback never runs twice at once; it runs on a
            // worker thread.
            lock(gate)
            {
                long now = Environment.TickCount64;

                if(now - lastReport < interval.TotalMilliseconds)
                    return;

                lastReport = now;

                // Clones snapshot each worker's running columns.
                onProgress([(float[])peaks[0].Clone(), (float[])peaks[1].Clone()]);
            }
        }
    }
}
