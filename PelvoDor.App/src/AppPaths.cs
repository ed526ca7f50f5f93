using System.IO;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>Where the app keeps its files on this PC.</summary>
public static class AppPaths
{
    /// <summary>The app's own folder under the user's local application data.</summary>
    public static string Data { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvoDor");

    public static string Settings { get; } = Path.Combine(Data, "settings.json");

    public static string Log { get; } = Path.Combine(Data, FileLog.FileName);

    /// <summary>The secrets file, encrypted for this user (ProtectedSecretStore).</summary>
    public static string Secrets { get; } = Path.Combine(Data, "secrets.dat");

    /// <summary>The recordings, in Documents where the user can reach them.</summary>
    public static string Recordings { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelvoDor");
}
