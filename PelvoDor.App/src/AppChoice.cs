namespace PelvoDor.App;

/// <summary>One running application to record: the name the user sees and the source that picks it
/// out.</summary>
public sealed record AppChoice(string Name, string Source);
