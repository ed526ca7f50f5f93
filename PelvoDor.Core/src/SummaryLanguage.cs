namespace PelvoDor.Core;

/// <summary>Which language a summary is written in.
/// <P/>
/// <see cref="FollowsApp"/> and <see cref="MatchesCall"/> are words rather than languages.
/// Everything else is one of Whisper's languages, by its code, from the picker's entries in
/// <see cref="Languages"/>.</summary>
public static class SummaryLanguage
{
    /// <summary>The setting's key.</summary>
    public const string Key = "summaryLanguage";

    /// <summary>The setting's value when the summary is to be written in <see cref="AppLanguage.InUse"/>.</summary>
    /// <remarks>A word rather than a language's name, and the default.</remarks>
    public const string FollowsApp = "app";

    /// <summary>The setting's value when the summary is to be written in the language the call
    /// is in.</summary>
    public const string MatchesCall = "call";

    /// <summary>The summary language chosen, which is <see cref="FollowsApp"/> when nothing has
    /// been chosen at all. A saved choice is returned as it is.</summary>
    public static string Chosen(ISettingsStore settings) => settings.GetString(Key) ?? FollowsApp;

    /// <summary>What to tell the model so it writes in the chosen language, or in the language
    /// of the call.
    /// <P/>
    /// Both ways say which words must stay English: the JSON keys and the values that are
    /// looked up rather than read.</summary>
    /// <param name="choice">What <see cref="Chosen"/> returns.</param>
    /// <param name="language">Read only when <paramref name="choice"/> is <see cref="FollowsApp"/>.
    /// When it is <c>null</c>, or no language has been chosen and the system's is not one this
    /// app speaks, the summary follows the call.</param>
    public static string Rule(string choice, AppLanguageSettings? language = null)
    {
        // && binds tighter than ||. This is true when there are no settings, or when nothing is
        // chosen and the system's language is not spoken.
        bool noAppLanguage = language is null || language.Chosen.Length == 0 && !language.SpeaksSystemLanguage;
        // Any other choice is taken to be a language code.
        bool followsCall = choice == MatchesCall || choice == FollowsApp && noAppLanguage;

        // The second sentence is the same both ways, so a value added to the summary's JSON must
        // be added to both. language! cannot be null here, because FollowsApp with no settings
        // takes the call branch.
        return followsCall
            ? "Write every text value in the language the transcript is mostly in. "
              + "Keep the JSON keys, and the values of \"kind\", \"owner\", \"proposed_by\", \"agreed_by\", \"weekday\" and \"due_weekday\", in English exactly as specified."
            : $"Write every text value in {AppLanguage.EnglishName(choice is FollowsApp ? language!.InUse : choice)}, whatever language the call is in. "
              + "Keep the JSON keys, and the values of \"kind\", \"owner\", \"proposed_by\", \"agreed_by\", \"weekday\" and \"due_weekday\", in English exactly as specified.";
    }
}
