namespace PelvoDor.Core;

/// <summary>
/// The distribution channel an install reports: a recognized written source as
/// "platform-source", the direct channel's name otherwise.
/// </summary>
public static class InstallSource
{
    public const string Winget = "winget";

    static readonly string[] Known = [Winget];

    public static string Distribution(string direct, string platform, string? written)
    {
        // Trimmed and lowercased, so (" WinGet ", "windows") reports "windows-winget"; an unknown
        // or absent source reports the direct channel.
        var source = written?.Trim().ToLowerInvariant();
        if (source is null || !Known.Contains(source))
            return direct;
        return platform + "-" + source;
    }
}
