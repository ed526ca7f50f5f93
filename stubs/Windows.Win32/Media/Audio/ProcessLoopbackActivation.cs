// Stands in for the Windows.Win32.Media.Audio activation types that Microsoft.Windows.CsWin32 would
// generate (mmdeviceapi.h, audioclientactivationparams.h): the ActivateAudioInterfaceAsync
// callback and operation interfaces and the process-loopback activation parameters, by hand. The
// parameters' one-member union is laid out as a plain field.
using System.Runtime.InteropServices;

using Windows.Win32.Foundation;

namespace Windows.Win32.Media.Audio;

internal enum AUDIOCLIENT_ACTIVATION_TYPE
{
    AUDIOCLIENT_ACTIVATION_TYPE_DEFAULT = 0,
    AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1,
}

internal enum PROCESS_LOOPBACK_MODE
{
    PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0,
    PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1,
}

internal struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
{
    public uint TargetProcessId;

    public PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
}

internal struct AUDIOCLIENT_ACTIVATION_PARAMS
{
    public AUDIOCLIENT_ACTIVATION_TYPE ActivationType;

    public AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
internal interface IActivateAudioInterfaceCompletionHandler
{
    void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
internal unsafe interface IActivateAudioInterfaceAsyncOperation
{
    void GetActivateResult(HRESULT* activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
}
