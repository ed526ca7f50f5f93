using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;

namespace PelvoDor.Capture;

public sealed record MicrophoneSession(uint ProcessId, string Device, bool IsActive, bool IsSystemSounds);

public static class MicrophoneUse
{
    /// <summary>
    /// Every session on every active microphone, active or not.
    /// </summary>
    public static IReadOnlyList<MicrophoneSession> Sessions()
    {
        List<MicrophoneSession> sessions = [];

        foreach (var device in Microphones.ActiveCaptureDevices((IMMDeviceEnumerator)new MMDeviceEnumerator()))
        {
            // One microphone that will not describe itself is not a reason to call the check off.
            try
            {
                // A device adds its sessions only after SessionsOn finishes, so one that fails
                // halfway adds none.
                sessions.AddRange(SessionsOn(device));
            }
            catch (COMException)
            {
            }
        }

        return sessions;
    }

    /// <summary>The ids of processes recording from a microphone, the system's own sounds and this process left out.</summary>
    public static IReadOnlySet<uint> ProcessesRecording()
    {
        var own = (uint)Environment.ProcessId;

        return Sessions()
            .Where(session => session.IsActive
                           && !session.IsSystemSounds
                           && session.ProcessId != 0
                           && session.ProcessId != own)
            .Select(session => session.ProcessId)
            .ToHashSet();
    }

    private static unsafe List<MicrophoneSession> SessionsOn(IMMDevice device)
    {
        List<MicrophoneSession> sessions = [];

        // Read once per device and shared by all of its sessions.
        var deviceName = Microphones.Name(device);

        var iid = typeof(IAudioSessionManager2).GUID;

        device.Activate(&iid, CLSCTX.CLSCTX_ALL, null, out var obj);

        var enumerator = ((IAudioSessionManager2)obj).GetSessionEnumerator();

        enumerator.GetCount(out var count);

        for (var i = 0; i < count; i++)
        {
            enumerator.GetSession(i, out var control);

            // A session that cannot report its process is skipped.
            if (control is not IAudioSessionControl2 session)
            {
                continue;
            }

            AudioSessionState state;

            session.GetState(&state);
            session.GetProcessId(out var processId);

            // IsSystemSoundsSession returns S_OK for the system sounds session and S_FALSE
            // otherwise, and both count as success, so only an exact match with S_OK is true.
            var system = session.IsSystemSoundsSession().Value == HRESULT.S_OK;

            sessions.Add(new MicrophoneSession(
                processId,
                deviceName,
                state == AudioSessionState.AudioSessionStateActive,
                system));
        }

        return sessions;
    }
}
