using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell.PropertiesSystem;

using PelvoDor.Audio;

namespace PelvoDor.Capture;

internal static class EndpointLoopback
{
    /// <summary>
    /// 10,000,000 × 100 ns asks for a one-second buffer.
    /// </summary>
    private const long BufferDuration = 10_000_000; // 100ns units

    /// <summary>
    /// Captures whatever the machine is playing through its speakers – music, a call's other side,
    /// the lot.
    /// </summary>
    ///
    /// <remarks>
    /// First asks for a converted format; when the audio engine refuses that, falls back once to
    /// the endpoint's own mix format.
    /// </remarks>
    public static WasapiCapture Open()
    {
        ((IMMDeviceEnumerator)new MMDeviceEnumerator()).GetDefaultAudioEndpoint(
            EDataFlow.eRender, ERole.eConsole, out var device);

        // The name is built once, so both the converted attempt and the fallback report the same
        // source.
        var name = "everything played on " + Microphones.Name(device);

        try
        {
            // Only failures AudioFailure.Is accepts lead to the retry; any other exception
            // propagates from the first attempt.
            return Open(device, name, convert: true);
        }
        catch (Exception exception) when (AudioFailure.Is(exception))
        {
            // Once, with the format the endpoint mixes in.
            return Open(device, name, convert: false);
        }
    }

    /// <summary>
    /// A loopback stream on the endpoint, either converted to one of the formats we prefer or,
    /// without <paramref name="convert"/>, in the endpoint's own mix format.
    /// </summary>
    private static unsafe WasapiCapture Open(IMMDevice device, string name, bool convert)
    {
        var iid = typeof(IAudioClient).GUID;

        device.Activate(&iid, CLSCTX.CLSCTX_ALL, null, out var obj);

        var client = (IAudioClient)obj;

        try
        {
            // LOOPBACK on a render endpoint captures what that endpoint plays; EVENTCALLBACK has
            // the stream signal an event when data is ready.
            uint flags = WaveFormats.AudioClientStreamFlags.LOOPBACK
                       | WaveFormats.AudioClientStreamFlags.EVENTCALLBACK;

            PcmFormat format;

            if (convert)
            {
                flags |= WaveFormats.AudioClientStreamFlags.AUTOCONVERTPCM
                       | WaveFormats.AudioClientStreamFlags.SRC_DEFAULT_QUALITY;

                var channels = WaveFormats.MixChannels(client);

                // Float is tried before integer, both with the endpoint's own channel count.
                format = WaveFormats.InitializeWithFirstSupported(
                    client,
                    flags,
                    BufferDuration,
                    WaveFormats.Float(channels),
                    WaveFormats.Integer(channels));
            }
            else
            {
                format = WaveFormats.InitializeWithMixFormat(client, flags, BufferDuration);
            }

            return new WasapiCapture(
                client,
                format,
                Downmix.Average,
                name);
        }
        catch
        {
            // The client is released on every failure, so the fallback activates a fresh one; on
            // success WasapiCapture takes ownership.
            Marshal.ReleaseComObject(client);

            throw;
        }
    }
}
