using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>The License page: this build's version and the packages it ships, each with its licence.</summary>
public sealed class LicenseSettingsViewModel
{
    private readonly ILinkOpener links;

    public LicenseSettingsViewModel(AppVersion version, ILinkOpener links)
    {
        this.links = links;
        Version = L.T("Version {0} ({1})", version.Version, version.Build);
    }

    public string Version { get; }

    public IReadOnlyList<LicensedPackage> Packages => LicensedPackage.Shipped;

    public void View(LicensedPackage package) => links.Open(package.Link);
}
