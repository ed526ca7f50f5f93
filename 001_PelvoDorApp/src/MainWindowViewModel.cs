namespace PelvoDor.App
{
    /// <summary>Which tab the Call details panel shows. Notes are the notes you wrote
    /// yourself about this call; Summary and Transcript are the two texts analysis produces.</summary>
    public enum DetailTab { Summary, Transcript, Notes }

    /// <summary>
    /// Declaration order fixes the numeric values, so reordering changes any stored or compared
    /// integers.
    /// </summary>
    public enum CallState { Processing, Transcribing, Summarizing, Summarized, Transcribed, Failed, AudioOnly }

    public enum ListMode { Day, All }
}
