using System.Runtime.InteropServices;

using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

using PelvoDor.Audio;

namespace PelvoDor.Capture;

/// <summary>
/// An initialized capture stream read on its own thread: it wakes on the stream's event, reads each
/// packet through IAudioCaptureClient and hands it on as mono at the recorder's rate, stamped with
/// the stream time of its first frame.
/// </summary>
internal sealed class WasapiCapture : IDisposable
{
    /// <summary>
    /// A loopback stream signals nothing while its endpoint is silent, so the thread also looks on
    /// its own this often.
    /// </summary>
    private static readonly TimeSpan LongestWait = TimeSpan.FromMilliseconds(100);

    private readonly IAudioClient client;

    private readonly IAudioCaptureClient captureClient;

    private readonly PcmFormat format;

    private readonly Downmix downmix;

    private readonly AutoResetEvent ready = new(initialState: false);

    private Thread? thread;

    private volatile bool stopping;

    private float[] mono = [];

    private float[] resampled = [];

    /// <summary>Takes ownership of <paramref name="client"/>, which is initialized in <paramref name="format"/> with EVENTCALLBACK.</summary>
    /// <exception cref="NotSupportedException">When <paramref name="format"/> is not one MonoConverter reads.</exception>
    public unsafe WasapiCapture(IAudioClient client, PcmFormat format, Downmix downmix, string name)
    {
        if (!MonoConverter.CanConvert(format))
        {
            throw new NotSupportedException($"The {name} delivers audio in a format that can't be read ({format}).");
        }

        this.client = client;
        this.format = format;
        this.downmix = downmix;
        this.Name = name;

        try
        {
            this.client.SetEventHandle(new HANDLE(this.ready.SafeWaitHandle.DangerousGetHandle()));

            var iid = typeof(IAudioCaptureClient).GUID;

            this.client.GetService(&iid, out var service);

            try
            {
                this.captureClient = (IAudioCaptureClient)Marshal.GetObjectForIUnknown((nint)service);
            }
            finally
            {
                Marshal.Release((nint)service);
            }
        }
        catch
        {
            // The caller releases the client; the event is this object's own.
            this.ready.Dispose();

            throw;
        }
    }

    public string Name { get; }

    /// <summary>
    /// Starts the stream. <paramref name="onPacket"/> and, once, <paramref name="onFailure"/> are
    /// called on the capture thread; after a failure the thread ends.
    /// </summary>
    public void Start(Action<ReadOnlySpan<float>, TimeSpan> onPacket, Action<Exception> onFailure)
    {
        this.client.Start();

        this.thread = new Thread(() => this.Run(onPacket, onFailure)) { IsBackground = true, Name = this.Name };

        this.thread.Start();
    }

    public void Dispose()
    {
        this.stopping = true;

        this.ready.Set();

        this.thread?.Join();

        this.thread = null;

        try
        {
            this.client.Stop();
        }
        catch (COMException)
        {
            // A device that has gone can't be stopped, and needn't be.
        }

        Marshal.ReleaseComObject(this.captureClient);

        Marshal.ReleaseComObject(this.client);

        this.ready.Dispose();
    }

    private void Run(Action<ReadOnlySpan<float>, TimeSpan> onPacket, Action<Exception> onFailure)
    {
        using var priority = AudioThreadPriority.ForCurrentThread();

        try
        {
            while (!this.stopping)
            {
                this.ready.WaitOne(LongestWait);

                this.ReadPackets(onPacket);
            }
        }
        catch (Exception error)
        {
            // Nothing else would see an exception on this thread, and it would end the process.
            if (!this.stopping)
            {
                onFailure(error);
            }
        }
    }

    private unsafe void ReadPackets(Action<ReadOnlySpan<float>, TimeSpan> onPacket)
    {
        while (!this.stopping)
        {
            this.captureClient.GetNextPacketSize(out var next);

            if (next == 0)
            {
                return;
            }

            byte* data;
            uint frames;
            uint flags;
            ulong devicePosition;
            ulong qpcPosition;

            this.captureClient.GetBuffer(&data, &frames, &flags, &devicePosition, &qpcPosition);

            var count = (int)frames;

            if (this.mono.Length < count)
            {
                this.mono = new float[count];
            }

            var block = this.mono.AsSpan(0, count);

            try
            {
                if ((flags & (uint)_AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                {
                    block.Clear();
                }
                else
                {
                    MonoConverter.Convert(
                        new ReadOnlySpan<byte>(data, count * this.format.Channels * this.format.BitsPerSample / 8),
                        this.format,
                        this.downmix,
                        block);
                }
            }
            finally
            {
                this.captureClient.ReleaseBuffer(frames);
            }

            // The QPC position is in 100 ns units of the performance counter, the timebase of
            // AudioTime; without it the packet is taken to have just ended.
            var pts = (flags & (uint)_AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR) == 0
                ? TimeSpan.FromTicks((long)qpcPosition)
                : AudioTime.Now - AudioTime.Of(count, this.format.SampleRate);

            onPacket(this.AtRecorderRate(block), pts);
        }
    }

    /// <summary>
    /// The block at StereoWriter's rate, by linear interpolation when the stream runs at another
    /// (only the endpoint's own mix format can).
    /// </summary>
    private ReadOnlySpan<float> AtRecorderRate(ReadOnlySpan<float> block)
    {
        if (this.format.SampleRate == StereoWriter.SampleRate || block.IsEmpty)
        {
            return block;
        }

        var step = this.format.SampleRate / (double)StereoWriter.SampleRate;
        var count = (int)(block.Length / step);

        if (this.resampled.Length < count)
        {
            this.resampled = new float[count];
        }

        for (var i = 0; i < count; i++)
        {
            var at = i * step;
            var index = (int)at;
            var next = Math.Min(index + 1, block.Length - 1);

            this.resampled[i] = block[index] + (block[next] - block[index]) * (float)(at - index);
        }

        return this.resampled.AsSpan(0, count);
    }
}
