using PelvoDor.Audio;

namespace PelvoDor.Tests.Audio;

public sealed class StereoProcessorTests : AudioFixture
{
    // The right side talks alone, both are silent, then the left talks while the right carries
    // only a leak of it: a delayed copy from the speakers, or a quiet pickup that doesn't follow it.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DucksTheRightSideWhileItOnlyLeaksTheLeft(bool copy)
    {
        var left = Noise(2, .1f, from: 1.6);
        var right = Noise(2, .1f, to: 1, seed: 2);
        var pickup = Noise(2, .005f, seed: 3);
        for (var i = (int)(1.6 * Rate); i < right.Length; i++)
            right[i] = copy ? left[i - 100] * .05f : pickup[i];
        var input = (float[])right.Clone();
        var processor = new StereoProcessor(levelling: false, gate: true);

        for (var at = 0; at < left.Length; at += StereoProcessor.BlockSize)
            processor.Process(left.AsSpan(at, StereoProcessor.BlockSize), right.AsSpan(at, StereoProcessor.BlockSize));

        // the right side's own speech passes untouched, the leak is ducked after its first 30 ms
        Assert.Equal(input[..Rate], right[..Rate]);
        var leak = (int)(1.63 * Rate)..;
        Assert.True(Rms(right.AsSpan()[leak]) < Rms(input.AsSpan()[leak]) - 40);
        // speech seconds count each side's own speech (and its tail), never the leak
        Assert.InRange(processor.RightSpeechSeconds, 1, 1.2);
        Assert.InRange(processor.LeftSpeechSeconds, .3, .5);
    }

    // Levelling on, as a recording with balance on: the right side talks quietly while the left talks,
    // then alone, and ends on a loud burst.
    [Fact]
    public void LevellingLearnsOnlyFromASidesOwnSpeechHeardAloneAndNeverClips()
    {
        var left = Noise(6, .1f, to: 2);
        var right = Noise(6, .01f, from: 1, seed: 2);
        for (var i = 6 * Rate - Rate / 10; i < right.Length; i++) right[i] *= 90;
        var input = (float[])right.Clone();
        var processor = new StereoProcessor(levelling: true, gate: false);

        for (var at = 0; at < left.Length; at += StereoProcessor.BlockSize)
            processor.Process(left.AsSpan(at, StereoProcessor.BlockSize), right.AsSpan(at, StereoProcessor.BlockSize));

        // heard over the other side, its speech teaches nothing and passes unchanged
        Assert.Equal(input[Rate..(2 * Rate)], right[Rate..(2 * Rate)]);
        // heard alone, its quiet speech is raised
        var alone = (5 * Rate)..(6 * Rate - Rate / 10);
        Assert.True(Rms(right.AsSpan()[alone]) > Rms(input.AsSpan()[alone]) + 15);
        // the burst under that gain stays under full scale
        Assert.True(right.Max(MathF.Abs) < 1);
    }
}
