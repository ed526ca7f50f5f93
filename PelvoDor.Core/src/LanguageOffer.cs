namespace PelvoDor.Core;

/// <summary>
/// The offer to switch the app's language, and the test of whether to show it at
/// all. Shared because the settings screen and the home screen must agree on it.
///
/// The condition is that the person chose no language, rather than that they chose
/// English, so a choice counts whatever language it was in. English has no special place.
/// </summary>
public static class LanguageOffer
{
    /// <summary>The flag that records an answer to the offer, by keeping or switching.</summary>
    public const string Key = "languageOffered";

    /// <summary>The flag that records that the person finished setup: the middle's rule, shared.</summary>
    public const string OnboardingDoneKey = "onboardingDone";

    /// <summary>Offer a switch: onboarding behind, unanswered, and no language chosen.</summary>
    public static bool IsDue(ISettingsStore settings, string chosen)
        => settings.GetBool(OnboardingDoneKey) && !settings.GetBool(Key) && chosen.Length == 0;

    /// <summary>Record that the person decided, so the offer is not shown again.</summary>
    public static void MarkMade(ISettingsStore settings) => settings.Set(Key, true);
}
