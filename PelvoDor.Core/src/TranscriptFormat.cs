namespace PelvoDor.Core;

/// <summary>A file format a transcript can be saved as.</summary>
public enum TranscriptFormat { Text, Markdown, Srt, Csv, Json }
