using PelvoDor.Audio;

namespace PelvoDor.Tests.Audio;

public sealed class PlaybackTests : AudioFixture
{
    // Plays what it holds a quarter of its capacity per look at its queue.
    private sealed class TestDevice : IAudioDevice
    {
        public readonly List<float> Written = [];
        private bool started;
        private int queued;

        public int Capacity => 4800;
        public void ThreadStarted() { }
        public void ThreadEnding() { }
        public void Open() { }
        public void Close() { }
        public bool DefaultHasChanged() => false;
        public int QueuedFrames() => queued = started ? Math.Max(0, queued - Capacity / 4) : queued;
        public void Write(ReadOnlySpan<float> stereo) { Written.AddRange(stereo); queued += stereo.Length / 2; }
        public void Start() => started = true;
        public void Stop() => started = false;
        public void Reset() => queued = 0;
    }

    [Fact]
    public void PlaysFasterAndOneSideToTheEndAndFlushMovesThePosition()
    {
        var ogg = EncodeStereo(PathOf("call.ogg"), Noise(2, .1f), Noise(2, .1f, seed: 2));
        using var source = new PlaybackSource(ogg) { Rate = 1.5, ChannelMode = ChannelMode.Me };
        var device = new TestDevice();
        using var output = new AudioOutput(source.Read, device);
        using var ended = new SemaphoreSlim(0);
        Exception? failure = null;
        output.OnEnded = () => ended.Release();
        output.OnFailure = error => failure = error;

        output.Play();
        Assert.True(ended.Wait(TimeSpan.FromSeconds(20)), failure?.ToString());
        var frames = device.Written.Count / 2;
        Assert.InRange(frames, 2 * Rate / 1.5 - 1000, 2 * Rate / 1.5 + 1000);
        // only the microphone side is heard, once the 5 ms switch ramp is over
        var left = device.Written.Where((_, i) => i % 2 == 0).Skip(240).ToArray();
        var right = device.Written.Where((_, i) => i % 2 == 1).ToArray();
        Assert.All(left, sample => Assert.Equal(0, sample));
        Assert.True(Rms(right) > -40);
        Assert.True(source.HasEnded);

        output.Flush(() => source.Seek(1));
        Assert.Equal(1, source.Position, 3);
        Assert.Equal(0, output.QueuedFrames);
        output.Play();
        Assert.True(ended.Wait(TimeSpan.FromSeconds(20)), failure?.ToString());
        Assert.InRange(device.Written.Count / 2 - frames, Rate / 1.5 - 1000, Rate / 1.5 + 1000);
    }
}
