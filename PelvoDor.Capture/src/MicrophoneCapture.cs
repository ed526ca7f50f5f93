using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell.PropertiesSystem;

using PelvoDor.Audio;

namespace PelvoDor.Capture;

/// <summary>Raised when the system has nowhere to listen to.</summary>
public sealed class NoMicrophoneException : Exception
{
    public NoMicrophoneException()
        : base("No microphone found.")
    {
    }
}

public sealed record Microphone(string Id, string Name, bool IsDefault);

public static class Microphones
{
    /// <summary>
    /// 10,000,000 × 100 ns asks for a one-second buffer.
    /// </summary>
    private const long BufferDuration = 10_000_000; // 100ns units

    /// <summary>
    /// The failure GetDefaultAudioEndpoint is caught with in DefaultDevice; any other HRESULT still
    /// throws.
    /// </summary>
    private const int NotFound = unchecked((int)0x80070490);

    /// <summary>
    /// Every microphone attached to this machine that is switched on right now.
    /// </summary>
    public static IReadOnlyList<Microphone> All()
    {
        IMMDeviceEnumerator enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();

        var defaultDevice = DefaultDevice(enumerator);
        // Null when there is no microphone, and then no entry is marked as the default.
        var defaultId = defaultDevice is null ? null : Id(defaultDevice);

        var all = new List<Microphone>();

        foreach (var device in ActiveCaptureDevices(enumerator))
        {
            var id = Id(device);

            // Compared by endpoint id, not name, because two devices can share a friendly name.
            all.Add(new Microphone(id, Name(device), IsDefault: id == defaultId));
        }

        return all;
    }

    /// <summary>The enabled microphones, one at a time.</summary>
    internal static IEnumerable<IMMDevice> ActiveCaptureDevices(IMMDeviceEnumerator enumerator)
    {
        // Only active endpoints: disabled or unplugged ones are neither listed nor opened.
        enumerator.EnumAudioEndpoints(EDataFlow.eCapture, DEVICE_STATE.DEVICE_STATE_ACTIVE, out var devices);

        devices.GetCount(out var count);

        // Lazy: devices are fetched only as the caller iterates, and stopping early skips the
        // rest.
        for (uint i = 0; i < count; i++)
        {
            devices.Item(i, out var device);

            yield return device;
        }
    }

    /// <summary>
    /// The microphone the recorder will hear: the one with <paramref name="deviceId"/> when it is
    /// given and still there, otherwise the default one.
    /// </summary>
    /// <exception cref="NoMicrophoneException">When no microphone is attached at all.</exception>
    /// <exception cref="COMException">When the device cannot be opened.</exception>
    /// <exception cref="NotSupportedException">See <see cref="WaveFormats.MixChannels"/>.</exception>
    internal static unsafe WasapiCapture Open(string? deviceId)
    {
        var enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();

        // An id that no longer resolves falls back silently to the default microphone.
        var device = deviceId is null ? null : DeviceWithId(enumerator, deviceId);

        device ??= DefaultDevice(enumerator) ?? throw new NoMicrophoneException();

        var iid = typeof(IAudioClient).GUID;

        device.Activate(&iid, CLSCTX.CLSCTX_ALL, null, out var obj);

        var client = (IAudioClient)obj;

        try
        {
            // The channel count comes from the endpoint before Initialize, so the requested
            // formats keep its channel layout.
            var channels = WaveFormats.MixChannels(client);

            const uint flags = WaveFormats.AudioClientStreamFlags.EVENTCALLBACK
                             | WaveFormats.AudioClientStreamFlags.AUTOCONVERTPCM
                             | WaveFormats.AudioClientStreamFlags.SRC_DEFAULT_QUALITY;

            var format = WaveFormats.InitializeWithFirstSupported(
                client,
                flags,
                BufferDuration,
                WaveFormats.Float(channels),
                WaveFormats.Integer(channels));

            return new WasapiCapture(
                client,
                format,
                Downmix.First,
                $"microphone ({Name(device)})");
        }
        catch
        {
            // Released on any failure; on success WasapiCapture owns the client.
            Marshal.ReleaseComObject(client);

            throw;
        }
    }

    /// <summary>The endpoint id the system knows the device by.</summary>
    internal static unsafe string Id(IMMDevice device)
    {
        PWSTR pwstr;

        device.GetId(&pwstr);

        try
        {
            // The text is copied into a managed string before the COM-allocated buffer is freed in
            // finally.
            return pwstr.ToString();
        }
        finally
        {
            PInvoke.CoTaskMemFree(pwstr.Value);
        }
    }

    internal static string Name(IMMDevice device)
    {
        try
        {
            device.OpenPropertyStore(STGM.STGM_DIRECT, out var store);

            store.GetValue(PInvoke.PKEY_Device_FriendlyName, out var value);

            try
            {
                return value.pwszVal.ToString();
            }
            finally
            {
                // Clears the PROPVARIANT's string after it has been copied.
                PInvoke.PropVariantClear(ref value);
            }
        }
        catch (COMException)
        {
            // A device that cannot be read still gets listed, with an empty name.
            return "";
        }
    }

    /// <summary>Null when there is no microphone at all.</summary>
    private static IMMDevice? DefaultDevice(IMMDeviceEnumerator enumerator)
    {
        // The communications default wins; the console default is tried only when no
        // communications default exists.
        foreach (var role in new[] { ERole.eCommunications, ERole.eConsole })
        {
            try
            {
                enumerator.GetDefaultAudioEndpoint(EDataFlow.eCapture, role, out var device);

                return device;
            }
            catch (COMException e) when (e.HResult == NotFound)
            {
                continue;
            }
        }

        return null;
    }

    /// <summary>Null when the device has gone – unplugged, or never was.</summary>
    private static IMMDevice? DeviceWithId(IMMDeviceEnumerator enumerator, string id)
    {
        try
        {
            enumerator.GetDevice(id, out var device);

            return device;
        }
        catch (COMException)
        {
            // Any failure, not only not-found, counts as gone, which sends Open to the default
            // device.
            return null;
        }
    }
}
