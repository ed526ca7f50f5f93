namespace PelvoDor.Core;

/// <summary>
/// A signed-in account's once-only prompt to invite the people they collaborate with.
/// </summary>
public static class InvitePrompt
{
    /// <summary>The preference whether the prompt has been shown.</summary>
    public const string ShownKey = "invitePromptShown";

    /// <summary>Whether to show the prompt - the account is signed in, invites are open, and it hasn't been shown yet.</summary>
    public static bool IsDue(bool signedIn, ISettingsStore settings, bool invitesAreOpen = true)
    {
        // The stored flag is read only when the account is signed in and invites are open.
        return signedIn && invitesAreOpen && !settings.GetBool(ShownKey);
    }

    /// <summary>Records the prompt as shown in <paramref name="settings"/>.</summary>
    public static void MarkShown(ISettingsStore settings)
    {
        // Once set, IsDue stays false for this store.
        settings.Set(ShownKey, true);
    }
}
