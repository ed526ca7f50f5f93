using System.Runtime.InteropServices;

using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;

using PelvoDor.Audio;

namespace PelvoDor.Capture;

/// <summary>The default speakers as the player plays on them: a shared stream fed stereo at 48 kHz.</summary>
public sealed class WasapiOutputDevice : IAudioDevice
{
    private const long BufferDuration = 2_000_000; // 200ms, in 100ns units

    private IAudioClient? client;

    private IAudioRenderClient? renderClient;

    private PcmFormat format;

    private uint bufferFrames;

    private string? deviceId;

    private IMMDeviceEnumerator? enumerator;

    private AudioThreadPriority? priority;

    public int Capacity => (int)this.bufferFrames;

    public void ThreadStarted() => this.priority = AudioThreadPriority.ForCurrentThread();

    public void ThreadEnding()
    {
        this.priority?.Dispose();

        this.priority = null;
    }

    public unsafe void Open()
    {
        this.Devices.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eConsole, out var device);

        this.deviceId = Microphones.Id(device);

        var iid = typeof(IAudioClient).GUID;

        device.Activate(&iid, CLSCTX.CLSCTX_ALL, null, out var obj);

        this.client = (IAudioClient)obj;

        try
        {
            this.format = WaveFormats.InitializeWithFirstSupported(
                this.client,
                WaveFormats.AudioClientStreamFlags.AUTOCONVERTPCM | WaveFormats.AudioClientStreamFlags.SRC_DEFAULT_QUALITY,
                BufferDuration,
                WaveFormats.Float(PlaybackSource.Channels),
                WaveFormats.Integer(PlaybackSource.Channels));

            this.client.GetBufferSize(out this.bufferFrames);

            this.renderClient = WaveFormats.RenderClient(this.client);
        }
        catch
        {
            this.Close();

            throw;
        }
    }

    public void Close()
    {
        if (this.renderClient is not null)
        {
            Marshal.ReleaseComObject(this.renderClient);
        }

        if (this.client is not null)
        {
            Marshal.ReleaseComObject(this.client);
        }

        this.renderClient = null;
        this.client = null;
        this.bufferFrames = 0;
    }

    /// <summary>Whether the default speakers are no longer the ones opened, or there are none.</summary>
    public bool DefaultHasChanged()
    {
        try
        {
            this.Devices.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eConsole, out var device);

            return Microphones.Id(device) != this.deviceId;
        }
        catch (COMException)
        {
            return true;
        }
    }

    public int QueuedFrames()
    {
        this.Opened.GetCurrentPadding(out var padding);

        return (int)padding;
    }

    /// <summary>Queues frames; no more than <see cref="Capacity"/> less <see cref="QueuedFrames"/>.</summary>
    public unsafe void Write(ReadOnlySpan<float> stereo)
    {
        var frames = (uint)(stereo.Length / PlaybackSource.Channels);

        var render = this.renderClient ?? throw new InvalidOperationException("The output device isn't open.");

        if (frames == 0)
        {
            return;
        }

        byte* data;

        render.GetBuffer(frames, &data);

        WaveFormats.Write(stereo[..(int)(frames * PlaybackSource.Channels)], this.format, data);

        render.ReleaseBuffer(frames, 0);
    }

    public void Start() => this.Opened.Start();

    public void Stop() => this.Opened.Stop();

    public void Reset() => this.Opened.Reset();

    /// <summary>Kept, because the player asks about the default device again and again.</summary>
    private IMMDeviceEnumerator Devices => this.enumerator ??= (IMMDeviceEnumerator)new MMDeviceEnumerator();

    private IAudioClient Opened => this.client ?? throw new InvalidOperationException("The output device isn't open.");
}
