namespace PelvoDor.Audio;

/// <summary>Changes playback speed without changing pitch.</summary>
/// <remarks>
/// Overlap-adds Hann windows at a fixed output hop. Each window is cut from the input near where the rate puts it, at the position that best continues the window before it, found by a coarse search on thinned samples and refined around its best match. A silent target skips the search.
/// </remarks>
public sealed class TimeStretcher
{
    /// <summary>Frames per window.</summary>
    public const int Window = 960;

    /// <summary>Frames between windows, and the stretcher's latency.</summary>
    public const int Hop = 480;

    // The search looks ±Reach around the ideal point, coarsely in steps of Coarse, then refines ±Fine around the best.
    private const int Reach = Hop * 3 / 2;
    /// <summary>
    /// Thin adds exactly four samples per group, so this must stay 4.
    /// </summary>
    private const int Coarse = 4;
    private const int Fine = 3;

    // Window energy below which a target counts as silent.
    private const float Silence = 1e-7f;

    private readonly int channels;

    // Unread input, one array per channel.
    private readonly float[][] input;
    private long inputStart;   // Timeline position of input's first frame.
    private int inputCount;    // Frames held.
    private readonly float[][] tail;    // What previous windows had left past their hops.
    private readonly long[] chosen;     // Last start per channel.

    // Timeline position of the next window, unrounded.
    private double ideal;

    // Where the previous window was placed on the timeline.
    private long previousCenter;
    private bool hasPrevious;

    // One hop of output, interleaved.
    private readonly float[] ready;

    // Where ready was made from, for InputPosition.
    private double readyPosition;

    // The next frame of ready to read; Hop when it is used up.
    private int readyIndex = Hop;

    // Scratch for the coarse search: a thinned window and a thinned search region.
    private readonly float[] coarseTarget = new float[Window / Coarse];
    /// <summary>
    /// Sized for the widest region BestMatch thins: 2 × 720 + 960 = 2400 frames, which is 600
    /// groups, plus one to spare.
    /// </summary>
    private readonly float[] coarseRegion = new float[(((2 * Reach) + Window) / Coarse) + 1];

    // The rate ready was made at.
    private double readyRate = 1;

    /// <param name="channels">The number of interleaved channels on both sides.</param>
    public TimeStretcher(int channels)
    {
        // Write and Read divide by the channel count, so zero channels are refused.
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);

        this.channels = channels;
        input = new float[channels][];
        tail = new float[channels][];
        chosen = new long[channels];

        for(int channel = 0; channel < channels; channel += 1)
        {
            // Starts at 16 windows (15360 frames); Reserve grows it and Forget shifts out what is
            // spent.
            input[channel] = new float[16 * Window];
            // Holds the second half of the last window, which the next hop adds to its own first
            // half.
            tail[channel] = new float[Hop];
        }

        ready = new float[Hop * channels];
    }

    /// <summary>Playback speed, clamped to 0.25 to 4; it takes effect from the next hop.</summary>
    public double Rate
    {
        get => rate;
        set => rate = Math.Clamp(value, 0.25, 4);
    }
    /// <summary>
    /// Kept apart from readyRate so InputPosition interpolates with the rate the playing hop was
    /// made at.
    /// </summary>
    private double rate = 1;

    /// <summary>Where what is playing now came from on the timeline; while nothing is, where the next hop's material comes from.</summary>
    public double InputPosition =>
        readyIndex < Hop ? readyPosition + (readyIndex * readyRate) : ideal;

    /// <summary>Whether all input has been read out; <see cref="Read"/> returns 0 ever after.</summary>
    public bool IsFinished => finished && readyIndex >= Hop && Math.Round(ideal) >= realEnd;

    /// <summary>Empties everything and starts over at position 0.</summary>
    public void Reset()
    {
        inputStart = 0;
        inputCount = 0;
        realEnd = 0;
        finished = false;
        ideal = 0;
        hasPrevious = false;
        readyIndex = Hop;

        // Without this, the first hop after a reset would add the last window's leftover half.
        foreach(float[] pending in tail)
            pending.AsSpan().Clear();
    }


    // Frames written, not counting the padding Finish adds.
    private long realEnd;

    /// <summary>Appends interleaved input.</summary>
    public void Write(ReadOnlySpan<float> interleaved)
    {
        // Finish's padding is already in place, so any later input would land after the silence.
        if(finished)
            return;

        // A trailing partial frame is ignored.
        int frames = interleaved.Length / channels;
        Reserve(frames);

        for(int channel = 0; channel < channels; channel += 1)
        {
            Span<float> samples = input[channel].AsSpan(inputCount, frames);

            for(int frame = 0; frame < frames; frame += 1)
                samples[frame] = interleaved[frame * channels + channel];
        }

        inputCount += frames;
        realEnd += frames;
    }

    // Hops of silence Finish appends so the last input can still be windowed.
    private const int TrailingHops = 8;
    private bool finished;

    /// <summary>Declares that nothing more is coming, so output carries on to the end of the input.</summary>
    public void Finish()
    {
        if(finished)
            return;

        finished = true;
        int fill = TrailingHops * Hop;
        Reserve(fill);

        // Zeroed rather than garbage: beyond the timeline, where MakeHop's window can still reach.
        foreach(float[] samples in input)
            samples.AsSpan(inputCount, fill).Clear();

        // Only inputCount grows, so MakeHop still stops at realEnd; the 8 × 480 = 3840 silent
        // frames only feed windows and searches that reach past it.
        inputCount += fill;
    }

    /// <summary>Fills as much of the buffer as the input allows and returns the frames written, fewer than asked when input runs short or is finished.</summary>
    public int Read(Span<float> interleaved)
    {
        // A trailing partial frame in the buffer is left untouched.
        int frames = interleaved.Length / channels;
        int written = 0;

        while(written < frames)
        {
            // A hop that can't be made yet ends the read short; the caller can write more and read
            // again.
            if(readyIndex >= Hop && !MakeHop())
                break;

            int count = Math.Min(Hop - readyIndex, frames - written);

            ready.AsSpan(readyIndex * channels, count * channels)
                .CopyTo(interleaved.Slice(written * channels));

            readyIndex += count;
            written += count;
        }

        return written;
    }

    /// <summary>Writes the next hop: whatever tails are left from the last one, and where the window after it will start, chosen.</summary>
    private bool MakeHop()
    {
        long start = (long)Math.Round(ideal);

        if(finished && start >= realEnd)
            return false;

        // The search may choose up to start + Reach, and the window there reaches a further Window
        // frames.
        long needed = start + Reach + Window;

        // The continuation target can lie up to previousCenter + Reach + Hop, and BestMatch reads
        // a whole window from it.
        if(hasPrevious)
            needed = Math.Max(needed, previousCenter + Reach + Hop + Window);

        if(inputStart + inputCount < needed)
            return false;

        // Clamped because Forget may already have dropped frames below start − Reach, and near the
        // beginning start − Reach is negative.
        long below = Math.Max(inputStart, start - Reach);

        for(int channel = 0; channel < channels; channel += 1)
        {
            float[] samples = input[channel];
            long position;

            if(!hasPrevious)
            {
                // The first window goes where the rate puts it, with nothing to continue.
                position = start;
            }
            else
            {
                // Cutting here continues the previous window's input seamlessly, as rate 1 does.
                long next = chosen[channel] + Hop;

                // Continuing the previous window exactly needs no search when that lies in range.
                position = next >= below && next <= start + Reach
                    ? next
                    : BestMatch(samples, next, below, start + Reach, start);
            }

            // Forget keeps frames from the lower of round(ideal) − Reach and chosen + Hop, which
            // covers every position chosen here.
            Span<float> chosenWindow = samples.AsSpan((int)(position - inputStart), Window);

            float[] pending = tail[channel];

            for(int frame = 0; frame < Hop; frame += 1)
            {
                // With Hann windows hopped at half their length, these two weights sum to 1.
                ready[frame * channels + channel] = pending[frame] + (chosenWindow[frame] * Shape[frame]);
                pending[frame] = chosenWindow[Hop + frame] * Shape[Hop + frame];
            }

            // Channels choose independently, so each continues its own previous cut.
            chosen[channel] = position;
        }

        readyIndex = 0;
        // The hop is stamped with ideal before it advances; InputPosition counts on that.
        readyPosition = ideal;
        readyRate = rate;
        previousCenter = start;
        hasPrevious = true;
        // At rate 1.5 the timeline moves 720 frames for each 480 frames of output.
        ideal += Hop * rate;
        // Must follow the advance and the updates to chosen, because Forget reads both.
        Forget();
        return true;
    }

    /// <summary>Picks where to cut input: the position between <paramref name="below"/> and <paramref name="highest"/> whose window best continues the one at <paramref name="start"/>, found coarsely and then refined. Keeps <paramref name="center"/> when the target is silent or nothing beats it.</summary>
    private long BestMatch(float[] samples, long start, long below, long highest, long center)
    {
        Span<float> target = samples.AsSpan((int)(start - inputStart), Window);

        // A silent target matches every candidate equally, so the search is skipped.
        if(VectorMath.Dot(target, target) < Silence)
            return center;

        // Every start from below to highest, plus a window after the last one.
        Span<float> region = samples.AsSpan((int)(below - inputStart), (int)(highest - below) + Window);

        int thinnedTarget = Thin(target, coarseTarget);
        int thinnedRegion = Thin(region, coarseRegion);

        Span<float> coarseThinned = coarseTarget.AsSpan(0, thinnedTarget);

        long best = center;

        // The refined candidates must beat the ideal point to replace it.
        float bestScore = Score(target, samples.AsSpan((int)(center - inputStart), Window));
        int bestOffset = -1;
        float bestCoarseScore = float.NegativeInfinity;

        // Offsets are in groups, so coarse candidates are four frames apart.
        for(int at = 0; at + thinnedTarget <= thinnedRegion; at += 1)
        {
            float score = Score(coarseThinned, coarseRegion.AsSpan(at, thinnedTarget));

            if(score > bestCoarseScore)
            {
                bestCoarseScore = score;
                bestOffset = at;
            }
        }

        // Nothing was compared, so the ideal point stands.
        if(bestOffset < 0)
            return best;

        // Back to frames: offset 10 is below + 40.
        long coarseBest = below + (bestOffset * Coarse);

        // Refine around the coarse best at full resolution.
        for(long position = Math.Max(below, coarseBest - Fine); position <= Math.Min(highest, coarseBest + Fine); position += 1)
        {
            float score = Score(target, samples.AsSpan((int)(position - inputStart), Window));

            // Strictly greater, so ties keep the ideal point or the earlier position.
            if(score > bestScore)
            {
                bestScore = score;
                best = position;
            }
        }

        return best;
    }

    /// <summary>A window's resemblance to the one it continues: an inner product normalised by the candidate's energy.</summary>
    private static float Score(ReadOnlySpan<float> wanted, ReadOnlySpan<float> candidate) =>
        VectorMath.Dot(wanted, candidate) / MathF.Sqrt(VectorMath.Dot(candidate, candidate) + Silence);

    /// <summary>Sums consecutive groups of <see cref="Coarse"/> samples into <paramref name="destination"/>, returning the count written.</summary>
    private static int Thin(ReadOnlySpan<float> samples, float[] destination)
    {
        // Samples past the last whole group are dropped.
        int count = samples.Length / Coarse;

        for(int group = 0; group < count; group += 1)
        {
            ReadOnlySpan<float> take = samples.Slice(group * Coarse, Coarse);

            destination[group] = take[0] + take[1] + take[2] + take[3];
        }

        return count;
    }

    /// <summary>Drops input that no later window can reach.</summary>
    private void Forget()
    {
        // The next search reaches no lower than round(ideal) − Reach.
        long earliestNeeded = (long)Math.Round(ideal) - Reach;

        foreach(long position in chosen)
            earliestNeeded = Math.Min(earliestNeeded, position + Hop);

        // Never more than is held; a zero or negative drop keeps everything.
        int drop = (int)Math.Min(inputCount, earliestNeeded - inputStart);

        if(drop <= 0)
            return;

        // Shifts the kept frames to index 0; Span.CopyTo handles the overlap.
        foreach(float[] samples in input)
            samples.AsSpan(drop, inputCount - drop).CopyTo(samples);

        inputStart += drop;
        inputCount -= drop;
    }

    /// <summary>Grows the input buffers, at least doubling them, so that <paramref name="frames"/> more fit.</summary>
    private void Reserve(int frames)
    {
        if(inputCount + frames <= input[0].Length)
            return;

        // Doubling keeps a run of small writes from resizing every time.
        int size = Math.Max(input[0].Length * 2, inputCount + frames);

        for(int channel = 0; channel < channels; channel += 1)
            Array.Resize(ref input[channel], size);
    }

    /// <summary>
    /// Periodic form (divided by Window, not Window − 1), so shape[i] + shape[i + 480] = 1 because
    /// the two cosines are opposite; shape[0] = 0 and shape[480] = 1.
    /// </summary>
    private static float[] HannWindow()
    {
        float[] shape = new float[Window];

        for(int offset = 0; offset < Window; offset += 1)
            shape[offset] = (float)(0.5 - (0.5 * Math.Cos((2 * Math.PI * offset) / Window)));

        return shape;
    }

    // The Hann window, hopped at half its length, overlaps to unity.
    private static readonly float[] Shape = HannWindow();
}
