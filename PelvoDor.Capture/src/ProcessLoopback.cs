using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;

using PelvoDor.Audio;

namespace PelvoDor.Capture;

internal static partial class ProcessLoopback
{
    /// <summary>
    /// 10,000,000 × 100 ns asks for a one-second buffer.
    /// </summary>
    private const long BufferDuration = 10_000_000; // 100ns units

    private const ushort BlobVariant = 65; // VT_BLOB

    /// <summary>
    /// How long to wait for Windows to answer a request.
    ///
    /// <para>
    /// Never waited on forever: a driver that never completes the operation would otherwise
    /// hang the caller.
    /// </para>
    /// </summary>
    private static readonly System.TimeSpan ActivationTimeout = System.TimeSpan.FromSeconds(5);

    /// <summary>
    /// activationParams is a raw pointer so the hand-built BlobPropertyVariant can be passed.
    /// </summary>
    [DllImport("Mmdevapi.dll", EntryPoint = "ActivateAudioInterfaceAsync", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        in Guid interfaceId,
        nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// A loopback stream that contains <strong>only</strong> the sound made by
    /// <paramref name="processId"/>'s process tree, or everything but it.
    /// </summary>
    ///
    /// <param name="processId">The process whose tree is captured or left out.</param>
    /// <param name="includeProcessTree">
    /// True to capture <paramref name="processId"/> plus every process it spawned; false to
    /// capture every other process's sound instead.
    /// </param>
    /// <param name="name">Shown in the overlay's status line.</param>
    public static WasapiCapture Open(uint processId, bool includeProcessTree, string name)
    {
        var client = Activate(processId, includeProcessTree);

        try
        {
            const uint flags = WaveFormats.AudioClientStreamFlags.LOOPBACK
                             | WaveFormats.AudioClientStreamFlags.EVENTCALLBACK
                             | WaveFormats.AudioClientStreamFlags.AUTOCONVERTPCM
                             | WaveFormats.AudioClientStreamFlags.SRC_DEFAULT_QUALITY;

            // Stereo is requested whatever the speakers' layout.
            var format = WaveFormats.InitializeWithFirstSupported(
                client,
                flags,
                BufferDuration,
                WaveFormats.Float(2),
                WaveFormats.Integer(2));

            return new WasapiCapture(
                client,
                format,
                Downmix.Average,
                name);
        }
        catch
        {
            // Released on any failure; on success WasapiCapture owns the client.
            Marshal.ReleaseComObject(client);

            throw;
        }
    }

    /// <summary>
    /// The process-loopback activation:
    /// <c>AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK</c> inside an
    /// <c>AUDIOCLIENT_ACTIVATION_PARAMS</c> blob, handed to
    /// <c>ActivateAudioInterfaceAsync</c>, and waited on until it completes.
    /// </summary>
    private static unsafe IAudioClient Activate(uint processId, bool includeProcessTree)
    {
        AUDIOCLIENT_ACTIVATION_PARAMS activationParams = new()
        {
            ActivationType = AUDIOCLIENT_ACTIVATION_TYPE.AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
        };

        activationParams.ProcessLoopbackParams.TargetProcessId = processId;
        activationParams.ProcessLoopbackParams.ProcessLoopbackMode = includeProcessTree
            ? PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
            : PROCESS_LOOPBACK_MODE.PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE;

        // The blob points at activationParams on this stack frame, so both must stay in this
        // method until activation has completed.
        BlobPropertyVariant blob = new()
        {
            Type = BlobVariant,
            Size = (uint)sizeof(AUDIOCLIENT_ACTIVATION_PARAMS),
            Data = (nint)(&activationParams),
        };

        CompletionHandler handler = new();

        // A virtual device path, not an endpoint id from the enumerator.
        const string ProcessLoopbackInterface = @"VAD\Process_Loopback";

        Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(
            ProcessLoopbackInterface,
            typeof(IAudioClient).GUID,
            (nint)(&blob),
            handler,
            out var operation));

        // A bound, because nothing may ever hang forever here (see ActivationTimeout).
        if (!handler.Completed.Wait(ActivationTimeout))
        {
            throw new TimeoutException("Windows didn't answer the request to capture an app's audio.");
        }

        HRESULT activationResult;

        // The call's return value only says the request was accepted; the outcome of activation is
        // this separate HRESULT.
        operation.GetActivateResult(&activationResult, out var interfaceObj);

        Marshal.ThrowExceptionForHR(activationResult.Value);

        // The handler must outlive the native call that signals it.
        GC.KeepAlive(handler);

        return (IAudioClient)interfaceObj;
    }

    /// <summary>
    /// Mirrors a PROPVARIANT holding a blob: a 2-byte type, three reserved 2-byte words, then size
    /// and pointer. On 64-bit that puts Size at offset 8 and Data at 16, 24 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobPropertyVariant
    {
        public ushort Type;
        public ushort Reserved1, Reserved2, Reserved3;
        public uint Size;
        public nint Data;
    }

    /// <summary>
    /// A plain COM object implementing the completion callback, marked agile so Windows may
    /// call it from any thread.
    /// </summary>
    private sealed class CompletionHandler
        : Windows.Win32.Media.Audio.IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Stays set once signalled, so a completion that arrives before Wait begins is not lost.
        /// </summary>
        public readonly ManualResetEventSlim Completed = new(initialState: false);

        /// <summary>
        /// Only signals; the waiting thread reads the result from the operation itself.
        /// </summary>
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation) => this.Completed.Set();
    }
}
