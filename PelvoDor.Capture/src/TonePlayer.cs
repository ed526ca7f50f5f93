/*
 * Plays a mono sample array through the default speakers, copying each sample to every channel of
 * the stream. The constructor opens the endpoint's audio client with one of two stereo formats,
 * float listed first, and reads back the buffer size. Start launches a background thread that tops
 * up the buffer every 10 ms via Refill. Play swaps in new samples under queueLock and can be
 * called at any time. Stop and Dispose end the thread before the client is stopped and released.
 */
using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;

using PelvoDor.Audio;

namespace PelvoDor.Capture;

/// <summary>
/// Plays sound through the default speakers.
/// </summary>
public sealed partial class TonePlayer : IDisposable
{
    /// <summary>
    /// 2,000,000 × 100 ns is 200 ms requested; the size actually granted is read back into
    /// bufferFrames.
    /// </summary>
    private const long BufferDuration = 2_000_000; // 200ms, in 100ns units

    /// <summary>
    /// How often the buffer is topped up.
    /// </summary>
    private static readonly TimeSpan RefillInterval = TimeSpan.FromMilliseconds(10);

    private readonly IAudioClient client;

    private readonly IAudioRenderClient renderClient;

    private readonly PcmFormat format;

    private readonly uint bufferFrames;

    private Thread? thread;

    /// <summary>
    /// Volatile so Run's loop sees Stop's write without taking a lock.
    /// </summary>
    private volatile bool stopping;

    /// <summary>Mono, sample by sample, played from the start until it runs out or is replaced.</summary>
    private float[] samples = [];

    /// <summary>
    /// Index of the next sample to play, reset by Play and advanced by Refill, both under
    /// queueLock.
    /// </summary>
    private int position;

    private bool looping;

    private readonly object queueLock = new();

    public unsafe TonePlayer()
    {
        ((IMMDeviceEnumerator)new MMDeviceEnumerator()).GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eConsole, out var device);

        var iid = typeof(IAudioClient).GUID;

        device.Activate(&iid, CLSCTX.CLSCTX_ALL, null, out var obj);

        this.client = (IAudioClient)obj;

        const uint flags = WaveFormats.AudioClientStreamFlags.AUTOCONVERTPCM
                         | WaveFormats.AudioClientStreamFlags.SRC_DEFAULT_QUALITY;

        this.format = WaveFormats.InitializeWithFirstSupported(
            this.client,
            flags,
            BufferDuration,
            WaveFormats.Float(2),
            WaveFormats.Integer(2));

        this.client.GetBufferSize(out this.bufferFrames);

        this.renderClient = WaveFormats.RenderClient(this.client);
    }

    public void Start()
    {
        if (this.thread is not null)
        {
            return;
        }

        // A previous Stop leaves this true, which would end the new thread's loop at once.
        this.stopping = false;

        this.client.Start();

        this.thread = new Thread(this.Run) { IsBackground = true, Name = "tone player" };

        this.thread.Start();
    }

    public void Play(float[] mono, bool looping = false)
    {
        lock (this.queueLock)
        {
            this.samples = mono;

            this.position = 0;

            this.looping = looping;
        }
    }

    public void Stop()
    {
        if (this.thread is null)
        {
            return;
        }

        this.stopping = true;

        // Joining first ensures no Refill is still touching the client when it is stopped.
        this.thread.Join();

        this.thread = null;

        try
        {
            this.client.Stop();
        }
        catch (COMException)
        {
        }
    }

    public void Dispose()
    {
        this.Stop();

        // Released only after Stop has joined the thread that uses these objects.
        Marshal.ReleaseComObject(this.renderClient);

        Marshal.ReleaseComObject(this.client);
    }

    private void Run()
    {
        try
        {
            while (!this.stopping)
            {
                // A COMException here ends the thread silently, but thread stays set, so Start
                // does nothing until Stop is called.
                this.Refill();

                Thread.Sleep(RefillInterval);
            }
        }
        catch (COMException)
        {
        }
    }

    /// <summary>
    /// Tops the buffer up with what is left to play, each sample on every channel, and silence
    /// after it.
    /// </summary>
    private unsafe void Refill()
    {
        this.client.GetCurrentPadding(out var padding);

        // If the buffer holds 9,600 frames and 2,000 are still queued, 7,600 frames are written.
        var frames = (int)(this.bufferFrames - padding);

        if (frames == 0)
        {
            return;
        }

        var channels = this.format.Channels;

        // New arrays are zeroed, so frames past the end of samples are silence.
        var block = new float[frames * channels];

        lock (this.queueLock)
        {
            for (var frame = 0; frame < frames && this.position < this.samples.Length; frame++)
            {
                block.AsSpan(frame * channels, channels).Fill(this.samples[this.position++]);

                // Wrapping keeps a looped tone going: 100 samples over 250 frames plays it 2.5
                // times.
                if (this.looping && this.position == this.samples.Length)
                {
                    this.position = 0;
                }
            }
        }

        byte* data;

        this.renderClient.GetBuffer((uint)frames, &data);

        WaveFormats.Write(block, this.format, data);

        this.renderClient.ReleaseBuffer((uint)frames, 0);
    }
}
