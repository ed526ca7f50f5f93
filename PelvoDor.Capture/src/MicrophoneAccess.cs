using System.Runtime.Versioning;

using Microsoft.Win32;

namespace PelvoDor.Capture;

/// <summary>Windows' privacy switches for the microphone (Settings › Privacy &amp; security › Microphone).</summary>
[SupportedOSPlatform("windows")]
public static class MicrophoneAccess
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>
    /// Whether desktop apps may use the microphone: access on for the device, for apps, and for
    /// desktop apps. A switch never set counts as on.
    /// </summary>
    public static bool IsAllowed =>
        !Denied(Registry.LocalMachine, ConsentStore)
        && !Denied(Registry.CurrentUser, ConsentStore)
        && !Denied(Registry.CurrentUser, ConsentStore + @"\NonPackaged");

    private static bool Denied(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);

        return key?.GetValue("Value") is string value && value.Equals("Deny", StringComparison.OrdinalIgnoreCase);
    }
}
