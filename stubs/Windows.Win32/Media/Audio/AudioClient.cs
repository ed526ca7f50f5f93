// Stands in for the Windows.Win32.Media.Audio stream types that Microsoft.Windows.CsWin32 would
// generate (audioclient.h, mmreg.h, ksmedia.h): IAudioClient, IAudioCaptureClient,
// IAudioRenderClient, the share mode and buffer flags, WAVEFORMATEX and WAVEFORMATEXTENSIBLE, by
// hand. Interfaces list their methods in vtable order, up to the last one PelvoDor.Capture calls.
using System.Runtime.InteropServices;

using Windows.Win32.Foundation;

namespace Windows.Win32.Media.Audio;

internal enum AUDCLNT_SHAREMODE
{
    AUDCLNT_SHAREMODE_SHARED = 0,
    AUDCLNT_SHAREMODE_EXCLUSIVE = 1,
}

[Flags]
internal enum _AUDCLNT_BUFFERFLAGS : uint
{
    AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY = 0x1,
    AUDCLNT_BUFFERFLAGS_SILENT = 0x2,
    AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR = 0x4,
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
internal unsafe interface IAudioClient
{
    void Initialize(AUDCLNT_SHAREMODE ShareMode, uint StreamFlags, long hnsBufferDuration, long hnsPeriodicity, WAVEFORMATEX* pFormat, Guid* AudioSessionGuid);

    void GetBufferSize(out uint pNumBufferFrames);

    void GetStreamLatency(out long phnsLatency);

    void GetCurrentPadding(out uint pNumPaddingFrames);

    [PreserveSig]
    HRESULT IsFormatSupported(AUDCLNT_SHAREMODE ShareMode, WAVEFORMATEX* pFormat, WAVEFORMATEX** ppClosestMatch);

    void GetMixFormat(WAVEFORMATEX** ppDeviceFormat);

    void GetDevicePeriod(long* phnsDefaultDevicePeriod, long* phnsMinimumDevicePeriod);

    void Start();

    void Stop();

    void Reset();

    void SetEventHandle(HANDLE eventHandle);

    void GetService(Guid* riid, out void* ppv);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
internal unsafe interface IAudioCaptureClient
{
    void GetBuffer(byte** ppData, uint* pNumFramesToRead, uint* pdwFlags, ulong* pu64DevicePosition, ulong* pu64QPCPosition);

    void ReleaseBuffer(uint NumFramesRead);

    void GetNextPacketSize(out uint pNumFramesInNextPacket);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2")]
internal unsafe interface IAudioRenderClient
{
    void GetBuffer(uint NumFramesRequested, byte** ppData);

    void ReleaseBuffer(uint NumFramesWritten, uint dwFlags);
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WAVEFORMATEX
{
    public ushort wFormatTag;
    public ushort nChannels;
    public uint nSamplesPerSec;
    public uint nAvgBytesPerSec;
    public ushort nBlockAlign;
    public ushort wBitsPerSample;
    public ushort cbSize;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WAVEFORMATEXTENSIBLE
{
    public WAVEFORMATEX Format;

    /// <summary>wValidBitsPerSample, the union's member in use for PCM.</summary>
    public ushort Samples;
    public uint dwChannelMask;
    public Guid SubFormat;
}
