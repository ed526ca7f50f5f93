namespace PelvoDor.Core;

/// <summary>Where a recording's transcript stands.</summary>
public enum TranscriptStatus { None, Pending, Done, Failed }
