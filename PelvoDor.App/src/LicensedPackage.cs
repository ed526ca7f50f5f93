namespace PelvoDor.App;

/// <summary>A third-party package the app ships, with where its licence can be read.</summary>
public sealed record LicensedPackage(string Name, string Purpose, string License, string Link)
{
    public static IReadOnlyList<LicensedPackage> Shipped { get; } =
    [
        new("Concentus", "Opus audio codec", "BSD-3-Clause", "https://github.com/lostromb/concentus/blob/master/LICENSE"),
        new("Microsoft.Data.Sqlite", "Database access", "MIT", "https://licenses.nuget.org/MIT"),
        new("SQLite", "Database engine", "Public domain", "https://sqlite.org/copyright.html"),
    ];
}
