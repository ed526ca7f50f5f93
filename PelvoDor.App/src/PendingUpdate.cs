using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>A newer release found on the update channel; <see cref="Installer"/> is set once it has been downloaded and checked.</summary>
public sealed record PendingUpdate(AppRelease Release, string? Installer = null)
{
    public string Version => Release.Version;

    /// <summary>Downloaded and verified: a restart installs it.</summary>
    public bool IsReady => Installer != null;
}
