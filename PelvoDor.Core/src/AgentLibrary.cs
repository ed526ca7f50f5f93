namespace PelvoDor.Core;

/// <summary>
/// Adapts a live <see cref="LibraryStore"/> for agent use. The agent reports recording
/// progress through its own <see cref="Agent.OnChange"/>, so this wires none of the store's
/// automatic follow-ups (import transcription, WhisperX refinement, summarising).
/// </summary>
public sealed class AgentLibrary(LibraryStore library) : IAgentLibrary
{
    /// <summary>
    /// Every member forwards to the live store on each read. Nothing is snapshotted, so values can
    /// change between two reads.
    /// </summary>
    public IReadOnlyList<Recording> Recordings => library.Recordings;

    public IReadOnlyDictionary<long, string> Processing => library.Processing;

    public IReadOnlySet<long> Transcribing => library.Transcribing;

    public IReadOnlySet<long> Summarizing => library.Summarizing;

    public IReadOnlyDictionary<long, string> TranscriptionErrors => library.TranscriptionErrors;

    public IReadOnlyDictionary<long, string> SummaryErrors => library.SummaryErrors;

    public Recording? Recording(long id) => library.Recording(id);

    public Recording? Recording(string fileName) => library.Recording(fileName);

    public string PathOf(Recording recording) => library.PathOf(recording);

    public IReadOnlyList<TranscriptSegment> Segments(Recording recording) => library.Segments(recording);

    public IReadOnlyList<Agreement> Agreements(Recording recording) => library.Agreements(recording);

    /// <summary>
    /// The limit is passed through unchanged; this adapter applies no cap of its own.
    /// </summary>
    public IReadOnlyList<TranscriptSearchHit> SearchTranscripts(string query, int limit) =>
        library.SearchTranscripts(query, limit);

    public TranscriptExport? TranscriptExport(Recording recording) => library.TranscriptExport(recording);

    /// <summary>
    /// Starts transcription and returns without waiting. Progress is read back through Transcribing
    /// and TranscriptionErrors.
    /// </summary>
    public void Transcribe(Recording recording) => library.TranscribeAsync(recording);

    /// <summary>
    /// Starts summarising and returns without waiting. Progress is read back through Summarizing
    /// and SummaryErrors.
    /// </summary>
    public void Summarize(Recording recording) => _ = library.SummarizeAsync(recording);

    public void Save(Recording recording) => library.Save(recording);
}
