using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>Which state a call is in, decided in one place.
/// Transcribing covers both a row awaiting its run and a run in progress.</summary>
public static class CallStates
{
    /// <summary>
    /// Checks run in order and the first match wins: a running job outranks stored status, Pending
    /// counts as transcribing even before its run, and a summary outranks Done or Failed.
    /// </summary>
    public static CallState Of(Recording recording, LibraryStore library)
    {
        var id = recording.RowID;
        if (library.Processing.ContainsKey(id)) return CallState.Processing;
        if (library.Transcribing.Contains(id) || recording.TranscriptStatus == TranscriptStatus.Pending) return CallState.Transcribing;
        if (library.Summarizing.Contains(id)) return CallState.Summarizing;
        if (!string.IsNullOrEmpty(recording.SummaryShort)) return CallState.Summarized;
        if (recording.TranscriptStatus == TranscriptStatus.Done) return CallState.Transcribed;
        if (recording.TranscriptStatus == TranscriptStatus.Failed) return CallState.Failed;
        return CallState.AudioOnly;
    }
}
