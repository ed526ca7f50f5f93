/*
 * Tests the recording path from two sides to finished files. Separate mono signals for the other
 * side and the microphone go through a StereoWriter into a capture file derived from the target
 * path, and TryEncodeOpus turns that capture into Ogg Opus. The result is read back by decoding,
 * by extracting one channel and by computing waveform peaks. Loudness is compared as Rms values
 * with a margin of 30, and a failed encode must report its reason and leave neither a partial nor
 * a final file.
 */
using PelvoDor.Audio;

namespace PelvoDor.Tests.Audio;

public sealed class RecordingTests : AudioFixture
{
    [Fact]
    public void TwoSidesBecomeAStereoOggWithTheOtherSideOnTheLeft()
    {
        // the other side talks in the first second, the microphone in the second
        var them = Noise(2, .1f, to: 1, seed: 1);
        var me = Noise(2, .1f, from: 1, seed: 2);
        var ogg = PathOf("call.ogg");
        // The writer fills this capture file, and TryEncodeOpus reads it back when encoding to the
        // target path.
        var capture = RecordingFile.CapturePath(ogg);
        // The using block disposes the writer before the encode, so the capture is closed when
        // TryEncodeOpus opens it.
        using (var writer = new StereoWriter(capture, new StereoProcessor(levelling: true, gate: true)))
        {
            // 100 ms packets, as the captures deliver them
            for (var at = 0; at < them.Length; at += Rate / 10)
            {
                // Both sides of a packet get the same timestamp, so they land at the same place in
                // the stereo file.
                var pts = TimeSpan.FromSeconds(at / (double)Rate);
                writer.Append(them.AsSpan(at, Rate / 10), pts, StereoChannel.Left);
                writer.Append(me.AsSpan(at, Rate / 10), pts, StereoChannel.Right);
            }
            writer.Finish();
        }

        // The failure text is passed as the assertion message, so a failed encode shows its reason
        // in the test output.
        Assert.True(RecordingFile.TryEncodeOpus(capture, ogg, null, out var failure), failure);
        Assert.False(File.Exists(RecordingFile.PartialPath(ogg)));

        var channels = Decode(ogg);
        Assert.Equal(2, channels.Length);
        // The decoded length is exactly two seconds of frames, so the encode neither pads nor
        // trims the audio.
        Assert.Equal(2 * Rate, channels[0].Length);
        // Each range leaves 100 ms on both sides of the one-second change: 0 to 0.9 s and 1.1 to 2
        // s.
        var (first, second) = (0..(Rate * 9 / 10), (Rate * 11 / 10)..(2 * Rate));
        Assert.True(Rms(channels[0].AsSpan()[first]) > Rms(channels[0].AsSpan()[second]) + 30);
        Assert.True(Rms(channels[1].AsSpan()[second]) > Rms(channels[1].AsSpan()[first]) + 30);
    }

    [Fact]
    public void ExtractGivesOneSideAsMono()
    {
        var ogg = EncodeStereo(PathOf("call.ogg"), Noise(1, .1f, to: .5), Noise(1, .1f, from: .5, seed: 2));
        var mono = PathOf("me.ogg");

        OggOpusChannels.Extract(ogg, 1, mono);

        var channels = Decode(mono);
        Assert.Single(channels);
        Assert.Equal(Rate, channels[0].Length);
        // The last 0.4 s is compared with the first 0.4 s, which skips 0.1 s on each side of the
        // change at 0.5 s.
        Assert.True(Rms(channels[0].AsSpan(Rate * 6 / 10)) > Rms(channels[0].AsSpan(0, Rate * 4 / 10)) + 30);
    }

    [Fact]
    public void WaveformPeaksFollowTheLoudness()
    {
        var loudThenQuiet = Tones.Tone(440, .5, 1);
        // The second half is cut to a tenth of its amplitude, so its peaks should drop about
        // tenfold.
        for (var i = Rate / 2; i < Rate; i++) loudThenQuiet[i] /= 10;
        var ogg = EncodeStereo(PathOf("call.ogg"), loudThenQuiet, loudThenQuiet);

        var peaks = Waveform.Peaks(ogg, 10);

        Assert.Equal(2, peaks.Length);
        foreach (var lane in peaks)
        {
            Assert.Equal(10, lane.Length);
            // Lanes 4 and 5 span the change at 0.5 s and are left unchecked. The expected ranges
            // are about ten times apart.
            Assert.All(lane[..4], peak => Assert.InRange(peak, .4f, .7f));
            Assert.All(lane[6..], peak => Assert.InRange(peak, .03f, .08f));
        }
    }

    [Fact]
    public void AFailedEncodeReturnsFalseWithTheReasonAndLeavesNoPart()
    {
        var ogg = PathOf("call.ogg");
        var capture = RecordingFile.CapturePath(ogg);
        var part = RecordingFile.PartialPath(ogg);

        // a capture cut off before its header
        File.WriteAllBytes(capture, []);
        Assert.False(RecordingFile.TryEncodeOpus(capture, ogg, null, out var failure));
        Assert.Equal("Not a WAV file.", failure);

        // a capture with audio of which nothing is kept
        using (var writer = new WavWriter(capture, Rate, 2)) writer.Write(new short[9600]);
        Assert.False(RecordingFile.TryEncodeOpus(capture, ogg, 0, out failure));
        Assert.Equal("no audio could be read", failure);

        // Neither failure path leaves a partial file or a final file behind.
        Assert.False(File.Exists(part));
        Assert.False(File.Exists(ogg));
    }
}
