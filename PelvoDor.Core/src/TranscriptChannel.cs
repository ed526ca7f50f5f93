namespace PelvoDor.Core;

/// <summary>The side a transcript line was said on; the numbers are stored in the database.</summary>
public enum TranscriptChannel { Them = 0, Me = 1 }
