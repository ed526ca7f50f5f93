namespace PelvoDor.Core;

/// <summary>
/// An app whose call a recording can be named after.
/// </summary>
public sealed record CallSource(string Label, string BundleID);
