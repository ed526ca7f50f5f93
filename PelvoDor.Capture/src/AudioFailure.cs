using System;
using System.Runtime.InteropServices;
using PelvoDor.Audio;

namespace PelvoDor.Capture;

/// <summary>Classifies the exceptions that count as Windows audio failures.</summary>
public static class AudioFailure
{
    /// <summary>Whether <paramref name="error"/> is a Windows audio failure rather than an internal defect.</summary>
    public static bool Is(Exception error) => error is COMException
        or NoMicrophoneException or ArgumentException or UnauthorizedAccessException or InvalidCastException
        or NotImplementedException or NotSupportedException or TimeoutException or EntryPointNotFoundException;
}

/// <summary>
/// An MMCSS "Audio" task registration for the current thread, reverted by <see cref="IDisposable.Dispose"/>.
/// </summary>
internal sealed class AudioThreadPriority : IDisposable
{
    private readonly nint task;

    [DllImport("avrt.dll", EntryPoint = "AvSetMmThreadCharacteristicsW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll", EntryPoint = "AvRevertMmThreadCharacteristics", ExactSpelling = true)]
    private static extern int AvRevertMmThreadCharacteristics(nint task);

    private AudioThreadPriority(nint task)
    {
        this.task = task;
    }

    /// <summary>Registers the calling thread with the "Audio" task class.</summary>
    public static AudioThreadPriority ForCurrentThread()
    {
        // Only a missing avrt.dll or export is absorbed; any other exception reaches the caller.
        try
        {
            // Zero asks the system to assign a new task index.
            uint taskIndex = 0;
            // A zero return means registration failed; the instance then holds zero and Dispose
            // reverts nothing.
            return new AudioThreadPriority(AvSetMmThreadCharacteristicsW("Audio", ref taskIndex));
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without avrt the thread runs unregistered.
            return new AudioThreadPriority(nint.Zero);
        }
    }

    public void Dispose()
    {
        // A zero handle was never registered, so there is nothing to revert.
        if (task != nint.Zero) AvRevertMmThreadCharacteristics(task);
    }
}
