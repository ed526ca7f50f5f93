using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>Starting the app when the user signs in, through the user's Run key.</summary>
public static class LoginItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PelvoDor";

    /// <summary>The argument the Run entry starts the app with.</summary>
    public const string Argument = "--login";

    /// <summary>Whether this launch came from the Run entry.</summary>
    public static bool WasUsed(IReadOnlyList<string> arguments) => AppLaunch.Has(arguments, Argument);

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(ValueName) is string { Length: > 0 };
            }
            catch (Exception caught) when (IsRegistryFailure(caught)) { return false; }
        }
    }

    /// <summary>Adds or removes the Run entry. Throws what the registry throws.</summary>
    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {Argument}");
        else
            key.DeleteValue(ValueName, false);
    }

    /// <summary>The failures the registry answers with when a key is missing, locked or refused.</summary>
    public static bool IsRegistryFailure(Exception error)
        => error is System.Security.SecurityException or UnauthorizedAccessException or IOException;
}
