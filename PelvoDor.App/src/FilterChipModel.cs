namespace PelvoDor.App;

/// <summary>A source or tag the list can be narrowed to, with how many calls it has.</summary>
public sealed record FilterChipModel(string Key, string Title, string Count, bool IsOn, bool IsTag);
