/*
 * Converts stopwatch timestamps and frame counts into TimeSpan values, so clock readings and
 * stream positions are measured in the same ticks.
 */
using System;
using System.Diagnostics;

namespace PelvoDor.Capture;

/// <summary>Stream time, on the stopwatch's timebase.</summary>
internal static class AudioTime
{
    /// <summary>Ticks per stopwatch count.</summary>
    private static readonly double TicksPerCount = TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency;

    public static TimeSpan Now => TimeSpan.FromTicks((long)(Stopwatch.GetTimestamp() * TicksPerCount));

    /// <summary>
    /// The product is computed as a long before integer division truncates it; for example, 480
    /// frames at 48000 Hz gives 100000 ticks, which is 10 ms.
    /// </summary>
    public static TimeSpan Of(int frames, int sampleRate) => TimeSpan.FromTicks(frames * TimeSpan.TicksPerSecond / sampleRate);
}
