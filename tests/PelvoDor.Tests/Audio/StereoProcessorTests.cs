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

    [Fact]
    public void LevelerLearnsOnlyFromSpeechHeardAloneAndNeverClips()
    {
        var leveler = new Leveler();
        var quiet = Noise(.01, .01f);

        // not its own speech alone: nothing is learned and nothing changes
        for (var i = 0; i < 300; i++)
        {
            var block = (float[])quiet.Clone();
            leveler.Apply(block, learn: false);
            Assert.Equal(quiet, block);
        }

        // its own quiet speech alone is raised
        var raised = (float[])quiet.Clone();
        for (var i = 0; i < 300; i++)
        {
            raised = (float[])quiet.Clone();
            leveler.Apply(raised, learn: true);
        }
        Assert.True(Rms(raised) > Rms(quiet) + 15);

        // a sudden loud block under that gain stays under full scale
        var loud = Noise(.01, .9f, seed: 2);
        leveler.Apply(loud, learn: false);
        Assert.True(loud.Max(MathF.Abs) < 1);
    }
}
