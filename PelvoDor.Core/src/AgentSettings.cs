namespace PelvoDor.Core;

/// <summary>
/// The app's AI agent sharing preferences. Deliberately separate from
/// <see cref="AppSettings"/>: agents act without the person present, so these
/// choices are the person's alone to make. Access and recording control default to off.
/// </summary>
public sealed class AgentSettings(ISettingsStore settings)
{
    /// <summary>
    /// These are stored setting names. Renaming one drops the user's saved choice and reverts to
    /// the default.
    /// </summary>
    public const string AccessKey = "agentAccess";
    public const string ReadArchiveKey = "agentReadArchive";
    public const string ControlRecordingKey = "agentControlRecording";

    public bool IsEnabled
    {
        get => settings.GetBool(AccessKey);
        set => settings.Set(AccessKey, value);
    }

    /// <summary>
    /// Reading the recording archive — the listing, transcripts, and audio — not the
    /// settings. On by default: recordings are the purpose of the app, so sharing them
    /// with an agent needs no opt-in of its own. Switch this off to share control of the
    /// app without its recordings.
    /// </summary>
    public bool CanReadArchive
    {
        // The optional read separates "never set" from false. Only an explicit false turns archive
        // reading off.
        get => settings.GetOptionalBool(ReadArchiveKey) ?? true;
        set => settings.Set(ReadArchiveKey, value);
    }

    /// <summary>
    /// Starting, stopping, pausing, resuming, and deleting recordings. Settings editing
    /// stays outside the agent's control entirely.
    /// </summary>
    public bool CanControlRecording
    {
        get => settings.GetBool(ControlRecordingKey);
        set => settings.Set(ControlRecordingKey, value);
    }
}
