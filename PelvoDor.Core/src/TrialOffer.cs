namespace PelvoDor.Core;

/// <summary>
/// The free-trial invitation and the end-of-trial prompt, and the state that
/// decides when each is shown.
/// </summary>
public static class TrialOffer
{
    /// <summary>
    /// These names are stored in user settings; renaming one brings back a prompt that users
    /// already declined.
    /// </summary>
    public const string DismissedKey = "trialOfferDismissed";
    /// <summary>
    /// Kept apart from the offer key, so declining the invitation still lets the end-of-trial
    /// prompt show once.
    /// </summary>
    public const string EndDismissedKey = "trialEndDismissed";

    /// <summary>The offer's lead paragraph.</summary>
    public static string Lead =>
        L.T("Try it on your first 3 calls. No sign-up, no email.");

    /// <summary>The offer's privacy paragraph.</summary>
    public static string Privacy => L.T(
        "Private: your recording is deleted as soon as the transcript is ready. "
        + "It is never used to train AI models, never sold and never used for "
        + "advertising. Servers in the EU.");

    /// <summary>
    /// True when the offer is due: it has been offered, there is a transcription
    /// waiting, nothing else is on screen, and it has not been declined.
    /// </summary>
    public static bool IsDue(bool offered, int callsWaiting, bool isRecording,
        bool isOnboarding, ISettingsStore settings) =>
        offered && callsWaiting > 0 && !isRecording && !isOnboarding
        && !settings.GetBool(DismissedKey);

    /// <summary>True when the end-of-trial prompt is due.</summary>
    public static bool EndIsDue(bool ended, bool isRecording, bool isOnboarding,
        ISettingsStore settings) =>
        ended && !isRecording && !isOnboarding && !settings.GetBool(EndDismissedKey);

    /// <summary>Remember that the prompt was declined, so it does not come back.</summary>
    public static void MarkDismissed(bool afterTheEnd, ISettingsStore settings) =>
        settings.Set(afterTheEnd ? EndDismissedKey : DismissedKey, true);
}
