namespace PelvoDor.Core;

/// <summary>
/// One timed piece of a recording's transcript, as stored in the <c>transcriptSegment</c> table.
/// </summary>
public sealed record TranscriptSegment
{
    /// <summary>
    /// Record equality compares every property, Id included, so an unsaved segment never equals its
    /// stored copy.
    /// </summary>
    public const string DatabaseTableName = "transcriptSegment";

    /// <summary>The row id, or null while the segment has not been stored yet.</summary>
    public long? Id { get; init; }

    public required long RecordingId { get; init; }

    public required TranscriptChannel Channel { get; init; }

    /// <summary>The speaker index, or null when no speaker was assigned.</summary>
    public int? Speaker { get; init; }

    public required double StartTime { get; init; }

    public required double EndTime { get; init; }

    public required string Text { get; init; }
}
