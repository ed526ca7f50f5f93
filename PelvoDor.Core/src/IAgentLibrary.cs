namespace PelvoDor.Core;

/// <summary>The library as agent commands see it.</summary>
public interface IAgentLibrary
{
    IReadOnlyList<Recording> Recordings { get; }
    IReadOnlyDictionary<long, string> Processing { get; }
    IReadOnlySet<long> Transcribing { get; }
    IReadOnlySet<long> Summarizing { get; }
    IReadOnlyDictionary<long, string> TranscriptionErrors { get; }
    IReadOnlyDictionary<long, string> SummaryErrors { get; }
    /// <summary>
    /// Both lookups are nullable, by row id and by file name alike.
    /// </summary>
    Recording? Recording(long id);
    Recording? Recording(string fileName);
    string PathOf(Recording recording);
    IReadOnlyList<TranscriptSegment> Segments(Recording recording);
    IReadOnlyList<Agreement> Agreements(Recording recording);
    IReadOnlyList<TranscriptSearchHit> SearchTranscripts(string query, int limit);
    /// <summary>
    /// The export is nullable here, so callers must handle a recording that gives none.
    /// </summary>
    TranscriptExport? TranscriptExport(Recording recording);
    void Transcribe(Recording recording);
    void Summarize(Recording recording);
    void Save(Recording recording);
}
