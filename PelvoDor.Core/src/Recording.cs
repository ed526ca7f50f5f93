using System.Globalization;
using System.Linq;

namespace PelvoDor.Core;

public static class OwnerExtensions
{
    /// <summary>
    /// Any value other than You or Them is written as "both".
    /// </summary>
    public static string RawValue(this Owner owner) => owner switch
    {
        Owner.You => "you",
        Owner.Them => "them",
        _ => "both",
    };

    /// <summary>
    /// Unknown strings give null rather than a default, so the caller chooses the fallback.
    /// </summary>
    public static Owner? FromRawValue(string rawValue) => rawValue switch
    {
        "you" => Owner.You,
        "them" => Owner.Them,
        "both" => Owner.Both,
        _ => null,
    };

    /// Localised display name.
    public static string Label(this Owner owner) => owner switch
    {
        Owner.You => L.T("You"),
        Owner.Them => L.T("Them"),
        _ => L.T("Both"),
    };
}

public static class TranscriptStatusExtensions
{
    /// <summary>
    /// None and any value not listed here are both written as "none".
    /// </summary>
    public static string RawValue(this TranscriptStatus status) => status switch
    {
        TranscriptStatus.Pending => "pending",
        TranscriptStatus.Done => "done",
        TranscriptStatus.Failed => "failed",
        _ => "none",
    };

    public static TranscriptStatus? FromRawValue(string rawValue) => rawValue switch
    {
        "none" => TranscriptStatus.None,
        "pending" => TranscriptStatus.Pending,
        "done" => TranscriptStatus.Done,
        "failed" => TranscriptStatus.Failed,
        _ => null,
    };
}

/// A recording as stored in the `recording` table. `Id` is null until saved.
public sealed record Recording
{
    public const string DatabaseTableName = "recording";

    public long? Id { get; init; }
    public required String FileName { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public double? Duration { get; init; }
    public string? SourceLabel { get; init; }
    public string? SourceBundleID { get; init; }
    public bool AutoStarted { get; init; }
    public required String Format { get; init; }
    public long SizeBytes { get; init; }
    public string? Title { get; init; }
    public string? Notes { get; init; }
    public TranscriptStatus TranscriptStatus { get; init; }
    public string? TranscriptLanguage { get; init; }
    public string? TranscriptModel { get; init; }
    public bool FileMissing { get; init; }
    public string? SummaryShort { get; init; }
    public string? SummaryLong { get; init; }
    public string? SummaryModel { get; init; }
    public string? SummaryTopic { get; init; }
    public ValueList<string>? SummaryPoints { get; init; }
    public ValueList<Decision>? SummaryDecisions { get; init; }
    public ValueList<ActionItem>? SummaryActions { get; init; }
    public ValueList<Speaker>? Speakers { get; init; }
    /// <summary>
    /// Starts as an empty list, unlike the other list fields, which start null.
    /// </summary>
    public ValueList<string>? Tags { get; init; } = ValueList.Create<string>(ReadOnlySpan<string>.Empty);
    public string? TranscriptJobID { get; init; }
    public DateTimeOffset? TranscriptJobStartedAt { get; init; }
    public int TranscriptJobPolls { get; init; }

    // MARK: Derived

    /// The row id, or `-1` while the recording is unsaved.
    public long RowID => Id ?? -1L;

    /// Whether the file is present but has no transcript yet, or its transcription failed.
    public bool LacksTranscript =>
        !FileMissing && TranscriptStatus is TranscriptStatus.None or TranscriptStatus.Failed;

    /// Localised name of the kind of call, derived from the source label.
    public string ChannelName => ChannelNameFor(SourceLabel);

    public static string ChannelNameFor(string? sourceLabel) => sourceLabel switch
    {
        "Phone" => L.T("Phone call"),
        "Meet" => L.T("Google Meet call"),
        null => L.T("Recording"),
        _ => L.T("{0} call", sourceLabel),
    };

    /// The source label, or "Manual" for recordings without one.
    public string SourceKey => SourceLabel ?? "Manual";
    public static string SourceTitle(string key) => key switch
    {
        "Manual" => L.T("Manual"),
        "Phone" => L.T("Phone"),
        _ => key,
    };

    public bool IsPhoneCall => SourceLabel == "Phone";

    /// <summary>
    /// Tries Title, then SummaryTopic, then ChannelName, and treats empty strings as missing.
    /// </summary>
    public string Heading => string.IsNullOrEmpty(Title) ? (string.IsNullOrEmpty(SummaryTopic) ? ChannelName : SummaryTopic!) : Title!;
    public string TitleOrChannel => string.IsNullOrEmpty(Title) ? ChannelName : Title!;

    /// Always rounds the duration to the minute, never reports a call as "0 min".
    public string DurationShort => Duration is { } seconds ? MinutesText(seconds) : "–";

    /// Whole minutes (at least one), split into hours and minutes.
    public static string MinutesText(double seconds)
    {
        // Rounds half away from zero and never goes below one minute. For example, 20 s gives 1
        // min, 90 s gives 2 min, and 5430 s gives 91 min, shown as "1 hr, 31 min".
        var minutes = Math.Max(1, (long) Math.Round(seconds / 60.0, MidpointRounding.AwayFromZero));
        var hours = minutes / 60;
        var rounded = minutes % 60;
        return hours == 0 ? L.T("{0} min", rounded) : rounded == 0 ? L.T("{0} hr", hours) : L.T("{0} hr, {1} min", hours, rounded);
    }

    /// Clock-style duration, rounded to whole seconds.
    public string DurationText => Duration is { } seconds ? Clock.Text(Math.Round(seconds, MidpointRounding.AwayFromZero)) : "–";

    /// A localised line naming the call and when it was recorded.
    public string Origin => L.T("From the call “{0}” on {1}, recorded with PelvoDor.", Heading, DateText.LongDateShortTime(StartedAt));

    /// The diarized speaker of a segment on the other side's channel, `null` where there is none.
    public Speaker? SpeakerOf(TranscriptSegment segment) =>
        segment.Channel == TranscriptChannel.Them && segment.Speaker is { } number
            ? Speakers?.FirstOrDefault(speaker => speaker.Number == number)
            : null;

    /// The speaker's own name if renamed; otherwise "Speaker n" when the recording has more than one speaker,
    /// localised or not; `null` otherwise.
    public string? SpeakerLabel(TranscriptSegment segment, bool localized)
    {
        // Only Them-channel segments that carry a speaker number resolve to a speaker; segments on
        // the Me channel always end here with null.
        var speaker = SpeakerOf(segment);
        if (speaker == null)
        {
            return null;
        }
        if (speaker.Name is var name and not null)
        {
            return name;
        }
        // A lone unnamed speaker gets null, so ExportLabel falls back to "Them", which
        // SpeakerNumber maps back to that speaker.
        if (Speakers is not { Count: > 1 })
        {
            return null;
        }
        // Numbers are stored zero-based and shown one-based, so Number 0 is labelled "Speaker 1".
        return localized
            ? L.T("Speaker {0}", speaker.Number + 1)
            : string.Create(CultureInfo.InvariantCulture, $"Speaker {speaker.Number + 1}");
    }

    /// The label written for one segment in an export: `SpeakerLabel`, or else "Me" or "Them" by channel.
    public string ExportLabel(TranscriptSegment segment, bool localized) =>
        SpeakerLabel(segment, localized) ?? (segment.Channel == TranscriptChannel.Me
            ? (localized ? L.T("Me") : "Me")
            : (localized ? L.T("Them") : "Them"));

    /// The zero-based speaker number a label names ("Speaker n", or "Them" when there is a single speaker),
    /// `null` if it names none.
    public int? SpeakerNumber(string label)
    {
        // With no speaker list, no label resolves, not even "Them".
        if (Speakers is not { } speakers)
        {
            return null;
        }
        var normalised = Strings.Lowercased(Strings.TrimWhitespaces(label));
        // Mirrors the single-speaker fallback in SpeakerLabel and ExportLabel.
        if (normalised == "them" && speakers.Count == 1)
        {
            return speakers[0].Number;
        }
        const string prefix = "speaker ";
        if (!normalised.StartsWith(prefix, StringComparison.Ordinal) || Strings.Integer(normalised[prefix.Length..]) is not { } shown)
        {
            return null;
        }
        // Undoes the one-based display: "Speaker 3" names number 2, which is accepted only if a
        // speaker with that number exists.
        var number = shown - 1;
        return speakers.Any(speaker => speaker.Number == number) ? (int) number : null;
    }
}
