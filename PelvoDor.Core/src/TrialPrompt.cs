namespace PelvoDor.Core;

/// <summary>A request to show the trial prompt.</summary>
public sealed record TrialPrompt(long? RecordingID = null, bool IsAutomatic = false);
