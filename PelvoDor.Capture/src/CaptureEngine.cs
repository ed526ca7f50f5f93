using PelvoDor.Audio;

namespace PelvoDor.Capture;

/// <summary>
/// Records a call into a two-channel capture file: the other side on the left, the user's
/// microphone on the right.
/// </summary>
public sealed class CaptureEngine : IDisposable
{
    /// <summary>Serialises starting and stopping.</summary>
    private readonly object control = new();

    /// <summary>Guards the writer, which both capture threads append to.</summary>
    private readonly object gate = new();

    private List<WasapiCapture> captures = [];

    private StereoWriter? writer;

    private int failed;

    /// <summary>Peak levels of each written chunk, the other side then the microphone; called on a capture thread.</summary>
    public Action<float, float>? OnLevels { get; set; }

    /// <summary>Called once, on a capture thread, when a running capture fails.</summary>
    public Action<Exception>? OnFailure { get; set; }

    /// <summary>Whether the last start records the whole system as the other side.</summary>
    public bool RecordsWholeSystem { get; private set; }

    /// <summary>
    /// Stops any recording, then records <paramref name="source"/> (none when null) against the
    /// microphone with <paramref name="microphoneId"/> (the default one when null) into
    /// <paramref name="path"/>. An app is recorded from the whole system when
    /// <paramref name="wholeSystem"/> says its own capture hears nothing, or this Windows has none.
    /// </summary>
    public void Start(AudioSource? source, string? microphoneId, string path, bool balance, bool crosstalk, bool wholeSystem) =>
        this.Begin(source, microphoneId, path, new StereoProcessor(levelling: balance, gate: crosstalk), wholeSystem);

    /// <summary>
    /// Stops any recording, then records this app's own sound – or the whole system's – against the
    /// microphone, untouched, so the levels show what each side hears.
    /// </summary>
    public void StartTest(string? microphoneId, string path, bool wholeSystem) =>
        this.Begin(
            new AudioSource.Application((uint)Environment.ProcessId, Path.GetFileName(Environment.ProcessPath) ?? "PelvoDor"),
            microphoneId,
            path,
            processor: null,
            wholeSystem);

    /// <summary>
    /// Stops the recording and finishes its file. Null when nothing was recording or the recording
    /// was a test.
    /// </summary>
    public SpeechSeconds? Stop()
    {
        lock (this.control)
        {
            // The capture threads are ended first, so nothing appends while the file is finished.
            foreach (var capture in this.captures)
            {
                capture.Dispose();
            }

            this.captures = [];

            StereoWriter? finished;

            lock (this.gate)
            {
                finished = this.writer;
                this.writer = null;
            }

            if (finished == null)
            {
                return null;
            }

            try
            {
                finished.Finish();
            }
            finally
            {
                finished.Dispose();
            }

            return finished.SpeechSeconds is { } speech
                ? new SpeechSeconds(Me: speech.RightSeconds, Them: speech.LeftSeconds)
                : null;
        }
    }

    public void Dispose() => this.Stop();

    private void Begin(AudioSource? source, string? microphoneId, string path, StereoProcessor? processor, bool wholeSystem)
    {
        lock (this.control)
        {
            this.Stop();

            this.RecordsWholeSystem = source is AudioSource.SystemAudio
                || (source is AudioSource.Application && (wholeSystem || !PerAppCapture.IsOffered));

            List<WasapiCapture> opened = [];

            try
            {
                opened.Add(Microphones.Open(microphoneId));

                switch (source)
                {
                    case null:
                        break;
                    case AudioSource.Application app when !this.RecordsWholeSystem:
                        opened.Add(ProcessLoopback.Open(app.ProcessId, includeProcessTree: true, app.ExecutableName));
                        break;
                    default:
                        opened.Add(EndpointLoopback.Open());
                        break;
                }

                this.failed = 0;

                // The microphone is the right side, the other side the left. Packets that come
                // before the file is open are dropped.
                for (var i = 0; i < opened.Count; i++)
                {
                    var side = i == 0 ? StereoChannel.Right : StereoChannel.Left;

                    opened[i].Start((mono, pts) => this.Append(mono, pts, side), this.Failed);
                }

                var file = new StereoWriter(path, processor)
                {
                    OnLevels = (them, me) => this.OnLevels?.Invoke(them, me),
                };

                lock (this.gate)
                {
                    this.writer = file;
                }

                this.captures = opened;
            }
            catch
            {
                foreach (var capture in opened)
                {
                    capture.Dispose();
                }

                throw;
            }
        }
    }

    private void Append(ReadOnlySpan<float> mono, TimeSpan pts, StereoChannel side)
    {
        lock (this.gate)
        {
            this.writer?.Append(mono, pts, side);
        }
    }

    private void Failed(Exception error)
    {
        if (Interlocked.Exchange(ref this.failed, 1) == 0)
        {
            this.OnFailure?.Invoke(error);
        }
    }
}
