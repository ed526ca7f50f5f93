namespace PelvoDor.App;

using PelvoDor.Core;
using System.Windows.Threading;

/// <summary>
/// One segment of the transcript, bound to by the ticker, the transcript pane,
/// search and playback.
/// </summary>
public sealed class SegmentRowModel : Observable
{
    bool isSpoken;
    /// <summary>
    /// Starts empty rather than null, so binders can always enumerate it.
    /// </summary>
    IReadOnlyList<TextHighlight> highlights = Array.Empty<TextHighlight>();

    /// <summary>Creates a row.</summary>
    public SegmentRowModel(int index, TranscriptSegment segment, string speaker,
                           int? speakerNumber, string? speakerName)
    {
        Index = index;
        StartTime = segment.StartTime;
        // The start time is formatted once, from seconds turned into a TimeSpan.
        Time = RecorderModel.Clock(TimeSpan.FromSeconds(segment.StartTime));
        Speaker = speaker;
        // Only the local channel counts as your own; every other channel is coloured as the other
        // side.
        IsMe = segment.Channel == TranscriptChannel.Me;
        SpeakerNumber = speakerNumber;
        // A missing name is stored as an empty string, so bindings always receive a string.
        SpeakerName = speakerName ?? "";
        Text = segment.Text;
    }

    /// <summary>Position in the transcript.</summary>
    public int Index { get; }

    /// <summary>Start of the segment, in seconds from the start of the call.</summary>
    public double StartTime { get; }

    /// <summary>The start time as it is shown.</summary>
    public string Time { get; }

    /// <summary>The movement's annotation, so a screen reader says what the click does
    /// without the reader having to guess from the timestamp.</summary>
    public string PlayHint => L.T("Play from {0}", Time);

    /// <summary>Who said it, as it is shown.</summary>
    public string Speaker { get; }

    /// <summary>True for your own channel, which is how it is coloured.</summary>
    public bool IsMe { get; }

    /// <summary>Diarization's identity for this voice, where it ran.</summary>
    public int? SpeakerNumber { get; }

    /// <summary>What has been called the voice, or nothing.</summary>
    public string SpeakerName { get; }

    /// <summary>The words of the segment.</summary>
    public string Text { get; }

    /// <summary>True while this is the segment being played, which is how the transcript
    /// pane keeps it in view.</summary>
    public bool IsSpoken
    {
        get => isSpoken;
        // Set notifies only when the value differs, so repeated assignments during playback cost
        // nothing.
        set => Set(ref isSpoken, value);
    }

    /// <summary>Where search hits are to be highlighted.</summary>
    public IReadOnlyList<TextHighlight> Highlights
    {
        get => highlights;
        set => Set(ref highlights, value);
    }
}
