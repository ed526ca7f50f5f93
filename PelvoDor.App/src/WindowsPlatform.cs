/*
 * Supplies the Windows side of app, machine and shell services. WindowsAppInfo takes version,
 * build and update key from the executing assembly. It picks the store distribution when the
 * process has a package identity, and otherwise derives one from the installer's registry value.
 * WindowsMachine reads identity strings from the 64-bit HKLM view and assembles language
 * preferences, turning unreadable values into null or defaults. WindowsShell recycles files and
 * launches links and files through the shell.
 */
using System.Diagnostics;
using System.Globalization;
using Windows.System.UserProfile;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using PelvoDor.Core;

namespace PelvoDor.App;

public sealed class WindowsAppInfo : IAppInfo
{
    public string Version { get; } = AssemblyVersion().ToString(3);
    public string Build { get; } = Math.Max(1, AssemblyVersion().Revision).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Uninstall.exe beside the executable marks an installed copy; without it the registry is not
    /// read and null is passed on.
    /// </summary>
    public string Distribution { get; } = IsPackaged()
        ? WindowsStore
        : InstallSource.Distribution(WindowsDirect, "windows", IsInstalled ? WrittenSource() : null);
    public const string WindowsDirect = "windows-direct";
    public const string WindowsStore = "windows-store";
    public bool ComesFromStore => Distribution == WindowsStore;
    public string UpdatePublicKey { get; } = Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(item => item.Key == "UpdatePublicKey")
        ?.Value ?? "";
    /// <summary>For example "Windows 10.0.26100".</summary>
    public static string OperatingSystem => "Windows " + Environment.OSVersion.Version.ToString(3);
    /// <summary>
    /// Anything other than Arm64, x86 included, reports as X64.
    /// </summary>
    public static string Architecture => RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? AppRelease.Arm64 : AppRelease.X64;
    /// <summary>Where the program is.</summary>
    public static string InstallFolder => Path.GetDirectoryName(Environment.ProcessPath);
    public static bool IsInstalled => InstallFolder is { } folder && File.Exists(Path.Combine(folder, "Uninstall.exe"));

    private const string AppKey = @"Software\Lanvovex\Recorder";
    private const string SourceValue = "InstallSource";

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref int length, nint name);   // 15700 (APPMODEL_ERROR_NO_PACKAGE) when not packaged.

    private const int NoPackage = 15700;

    /// <summary>How this install got here, as the installer wrote it. Null when there is none to read
    /// or the registry refuses.</summary>
    private static string WrittenSource()
    {
        // Null also when the key or value is absent or the value is not a string.
        try { using var key = Registry.CurrentUser.OpenSubKey(AppKey); return key?.GetValue(SourceValue) as string; }
        catch (Exception caught) when (LoginItem.IsRegistryFailure(caught)) { return null; }
    }

    private static Version AssemblyVersion() => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 1, 0, 1);

    private static bool IsPackaged()
    {
        try
        {
            var length = 0;
            // With zero length and no buffer, any code but the no-package one counts as packaged,
            // including the too-small-buffer answer a packaged process gets; a Windows without
            // this export counts as unpackaged.
            return GetCurrentPackageFullName(ref length, nint.Zero) != NoPackage;
        }
        catch (Exception caught) when (caught is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
}

public sealed class WindowsMachine : IHardwareIdentity, IMachineDescription, ISystemLanguages
{
    public string DeviceName => Environment.MachineName;
    public string HardwareId { get; } = Text(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
    public string MachineModel { get; } = Text(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
    public string ProcessorName { get; } = Text(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
    public string OperatingSystem { get; } = WindowsAppInfo.OperatingSystem;   // actual system, not compat lie
    public IReadOnlyList<string> PreferredLanguages { get; } = Languages();

    /// <summary>A value this machine does not have, or a Windows that refuses to say, reports as null.</summary>
    private static string Text(string key, string name)
    {
        // The 64-bit view, so the answer is the machine's own and not a redirected one.
        try
        {
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var node = local.OpenSubKey(key);
            // Whitespace-only or empty values become null as well.
            return (node?.GetValue(name) as string)?.Trim() is { Length: > 0 } found ? found : null;
        }
        catch (Exception caught) when (caught is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>The current UI culture, then the Windows preference list in order.</summary>
    private static IReadOnlyList<string> Languages()
    {
        var culture = CultureInfo.CurrentUICulture.Name;
        var wanted = culture.Length > 0 ? new List<string> { culture } : new List<string>();
        // Preferences matching the UI culture, ignoring case, are left out; for UI culture en-US
        // and preferences en-US, de-DE the result is en-US, de-DE. A failing WinRT call leaves
        // just the culture.
        try { wanted.AddRange(GlobalizationPreferences.Languages.Where(language => !wanted.Contains(language, StringComparer.OrdinalIgnoreCase))); }
        catch (Exception caught) when (caught is COMException or InvalidCastException or TypeLoadException or NotSupportedException) { }
        // Falls back to "en" when nothing could be found.
        return wanted.Count > 0 ? wanted : new List<string> { "en" };
    }
}

public sealed class WindowsShell : IFileTrash, ILinkOpener
{
    public void Trash(string path)
    {
        // A missing file is ignored; a failure to recycle may show the system's error dialog.
        if (!File.Exists(path)) return;
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
    }
    // Only these schemes, so a message link cannot start an arbitrary program.
    private static readonly string[] OpenedSchemes = { "https", "http", "mailto", "ms-settings", "ms-windows-store" };
    public void Open(string link) { if (Uri.TryCreate(link, UriKind.Absolute, out var target) && OpenedSchemes.Contains(target.Scheme)) Start(link); }
    public void OpenFile(string path) => Start(path);
    public static void Reveal(string path)
    {
        // An existing file is selected in Explorer; otherwise its folder is opened, or the path
        // itself when it has no parent folder.
        if (File.Exists(path)) { Process.Start("explorer.exe", "/select,\"" + path + "\""); return; }
        Start(Path.GetDirectoryName(path) ?? path);
    }
    private static void Start(string target)
    {
        // A missing handler or app, or the OS declining to shell out, is not worth failing the caller.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception caught) when (caught is Win32Exception or FileNotFoundException or InvalidOperationException) { }
    }
}
