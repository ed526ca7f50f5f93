using System.Runtime.InteropServices;

namespace PelvoDor.App;

/// <summary>
/// Tells how long the user has been away by reading the last-input time; no per-input hook.
/// </summary>
public static class UserActivity
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInput { public uint Size, Time; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInput last);

    /// <summary>Time since the last keyboard, mouse, or pen input by anyone.</summary>
    public static TimeSpan Idle
    {
        get
        {
            // Size must be filled in before the call, or Windows rejects it.
            var last = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
            // Both counts are milliseconds since boot and wrap around; the uint difference
            // survives a wrap: input at 4294967291, now 5, gives 10 ms.
            return GetLastInputInfo(ref last)
                ? TimeSpan.FromMilliseconds((long)unchecked((uint)(Environment.TickCount - (int)last.Time)))
                : TimeSpan.Zero;   // zero = report nothing, so a failed read never blocks recording
        }
    }
}
