namespace PelvoDor.Core;

/// <summary>
/// Whether this process was started from the bundled AppImage (Linux) rather than an installed
/// copy of the app or the development build. The AppImage runtime sets $APPIMAGE for the image
/// file and $APPDIR to the folder the image is mounted under.
/// </summary>
public sealed record AppImageRun(string Image, string Mount)
{
    /// <summary>The current process's own AppImage run, if any.</summary>
    public static AppImageRun? Current { get; } = OperatingSystem.IsLinux()
        ? From(
            Environment.GetEnvironmentVariable("APPIMAGE"),
            Environment.GetEnvironmentVariable("APPDIR"),
            AppContext.BaseDirectory)
        : null;

    /// <summary>Reads a run's own variables; null unless every piece is there.</summary>
    public static AppImageRun? From(string? image, string? mount, string programFolder)
    {
        // An unset or empty variable means no AppImage run.
        if (image is not { Length: > 0 } || mount is not { Length: > 0 })
            return null;
        // A relative path would resolve against the current directory rather than the image's, so
        // it is rejected.
        if (!Path.IsPathRooted(image) || !Path.IsPathRooted(mount))
            return null;

        // The program must run from inside the mount, named directly or through a link;
        // otherwise the variables belong to some other run.
        if (!IsInside(programFolder, mount) && !IsInside(programFolder, Resolved(mount)))
            return null;
        // A $APPIMAGE that names a file no longer on disk yields null, even when the mount checks
        // passed.
        return File.Exists(image) ? new AppImageRun(image, mount) : null;
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or inside it.</summary>
    static bool IsInside(string path, string folder)
        => WithSeparator(Path.GetFullPath(path)).StartsWith(WithSeparator(Path.GetFullPath(folder)), StringComparison.Ordinal);

    /// <summary>The folder's path with exactly one trailing separator, root or not.</summary>
    static string WithSeparator(string folder)
        => $"{Path.TrimEndingDirectorySeparator(folder)}{Path.DirectorySeparatorChar}";

    /// <summary>The folder's target when it is itself a link; itself otherwise.</summary>
    static string Resolved(string folder)
    {
        try
        {
            // The whole chain of links is followed to its last target; null when the folder is not
            // a link.
            return Directory.ResolveLinkTarget(folder, returnFinalTarget: true)?.FullName ?? folder;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A path that is not there or cannot be read stays as given.
            return folder;
        }
    }
}
