using System.Runtime.InteropServices;
using System.Windows;

namespace PelvoDor.App;

/// <summary>The clipboard, as the app writes text to it.</summary>
public static class Pasteboard
{
    /// <summary>Another program holding the clipboard leaves it unchanged rather than failing the caller.</summary>
    public static void Copy(string text)
    {
        try { Clipboard.SetText(text); }
        catch (ExternalException) { }
    }
}
