using System.IO;
using Microsoft.Win32;

namespace PelvoDor.App;

/// <summary>Whether Windows shows apps' notifications at all (Settings › System › Notifications).</summary>
public static class SystemNotifications
{
    /// <summary>On unless the user turned notifications off; a value that cannot be read counts as on.</summary>
    public static bool AreOn
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications");
                return key?.GetValue("ToastEnabled") is not int enabled || enabled != 0;
            }
            catch (Exception caught) when (caught is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return true;
            }
        }
    }
}
