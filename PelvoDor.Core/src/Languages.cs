using System.Globalization;
using System.Linq;

namespace PelvoDor.Core;

/// <summary>
/// The languages AI output, and the summary, can be written in, which are Whisper's.
/// <P/>
/// The names are English, because they are written into an English instruction, which is where a
/// language name ought to come out as English rather than translated into the language it is
/// input for. The picker shows each under its name in the app's own culture.</summary>
public static class Languages
{
    /// <remarks>The names are English, so <c>English[code]</c> gives the name to write into an
    /// instruction or a line of the debug log.</remarks>
    public static IReadOnlyList<(string Code, string Name)> English { get; } =
    [
        ("af", "Afrikaans"), ("sq", "Albanian"), ("am", "Amharic"), ("ar", "Arabic"),
        ("hy", "Armenian"), ("as", "Assamese"), ("az", "Azerbaijani"), ("ba", "Bashkir"),
        ("eu", "Basque"), ("be", "Belarusian"), ("bn", "Bengali"), ("bs", "Bosnian"),
        ("br", "Breton"), ("bg", "Bulgarian"), ("my", "Burmese"), ("yue", "Cantonese"),
        ("ca", "Catalan"), ("zh", "Chinese"), ("hr", "Croatian"), ("cs", "Czech"),
        ("da", "Danish"), ("nl", "Dutch"), ("en", "English"), ("et", "Estonian"),
        ("fo", "Faroese"), ("fi", "Finnish"), ("fr", "French"), ("gl", "Galician"),
        ("ka", "Georgian"), ("de", "German"), ("el", "Greek"), ("gu", "Gujarati"),
        ("ht", "Haitian Creole"), ("ha", "Hausa"), ("haw", "Hawaiian"), ("he", "Hebrew"),
        ("hi", "Hindi"), ("hu", "Hungarian"), ("is", "Icelandic"), ("id", "Indonesian"),
        ("it", "Italian"), ("ja", "Japanese"), ("jw", "Javanese"), ("kn", "Kannada"),
        ("kk", "Kazakh"), ("km", "Khmer"), ("ko", "Korean"), ("lo", "Lao"),
        ("la", "Latin"), ("lv", "Latvian"), ("ln", "Lingala"), ("lt", "Lithuanian"),
        ("lb", "Luxembourgish"), ("mk", "Macedonian"), ("mg", "Malagasy"), ("ms", "Malay"),
        ("ml", "Malayalam"), ("mt", "Maltese"), ("mi", "Maori"), ("mr", "Marathi"),
        ("mn", "Mongolian"), ("ne", "Nepali"), ("no", "Norwegian"), ("nn", "Norwegian Nynorsk"),
        ("oc", "Occitan"), ("ps", "Pashto"), ("fa", "Persian"), ("pl", "Polish"),
        ("pt", "Portuguese"), ("pa", "Punjabi"), ("ro", "Romanian"), ("ru", "Russian"),
        ("sa", "Sanskrit"), ("sr", "Serbian"), ("sn", "Shona"), ("sd", "Sindhi"),
        ("si", "Sinhala"), ("sk", "Slovak"), ("sl", "Slovenian"), ("so", "Somali"),
        ("es", "Spanish"), ("su", "Sundanese"), ("sw", "Swahili"), ("sv", "Swedish"),
        ("tl", "Tagalog"), ("tg", "Tajik"), ("ta", "Tamil"), ("tt", "Tatar"),
        ("te", "Telugu"), ("th", "Thai"), ("bo", "Tibetan"), ("tr", "Turkish"),
        ("tk", "Turkmen"), ("uk", "Ukrainian"), ("ur", "Urdu"), ("uz", "Uzbek"),
        ("vi", "Vietnamese"), ("cy", "Welsh"), ("yi", "Yiddish"), ("yo", "Yoruba"),
    ];

    /// <summary>The codes <see cref="English"/> names, in the same order.</summary>
    public static IReadOnlyList<string> Codes { get; } = [.. English.Select(language => language.Code)];

    /// <summary>The culture the picker's strings are read in: the language chosen for the app,
    /// or <see cref="CultureInfo.InvariantCulture"/> when that is not a culture .NET knows.</summary>
    public static CultureInfo AppCulture => Culture(L.Language) ?? CultureInfo.InvariantCulture;

    /// <summary>The English name of <paramref name="code"/>.
    /// <c>null</c> for anything this app does not know.</summary>
    public static string? EnglishName(string code) =>
        English.FirstOrDefault(language => language.Code == code).Name;

    /// <summary>The name of <paramref name="code"/> in <paramref name="culture"/>, with its first
    /// letter capitalised by that culture's rules.</summary>
    public static string Name(string code, CultureInfo culture) => Shown(culture, () => Name(code, culture, DisplayName));

    /// <summary>The name of <paramref name="code"/>, with its first letter capitalised by
    /// <paramref name="culture"/>'s rules.<P/>
    ///
    /// <paramref name="localized"/> gives the name to show. When it gives nothing, or only the
    /// code back, the English name is used, or the code itself for a language this app does not
    /// know.
    /// <P/><paramref name="localized"/> is a parameter rather than the lookup being done here, so
    /// a test can run it per code.</summary>
    public static string Name(string code, CultureInfo culture, Func<string, string?> localized)
    {
        string? name = localized(code);

        // A lookup that has no name for a code can hand the code itself back, in any case. That
        // counts as no name, so the English name is shown rather than a bare code.
        if (name is not { Length: > 0 } || string.Equals(name, code, StringComparison.OrdinalIgnoreCase))
        {
            return EnglishName(code) ?? code;
        }

        // The first text element rather than the first char, so a letter built from a base and a
        // combining mark, or from a surrogate pair, is capitalised whole. Under Turkish rules
        // "ingilizce" becomes "İngilizce".
        string first = StringInfo.GetNextTextElement(name);

        // The rest is sliced by the length of the original element, not of its upper-cased form,
        // which may differ, so no character is lost or repeated.
        return culture.TextInfo.ToUpper(first) + name[first.Length..];
    }

    /// <summary>Every language offered, each with the name it is listed under in
    /// <see cref="AppCulture"/>, sorted by that name.</summary>
    public static IReadOnlyList<Choice> All() => All(AppCulture);

    /// <summary>Every language offered, each with the name it is listed under in
    /// <paramref name="culture"/>, sorted by that name.</summary>
    /// <remarks>Tested directly rather than through <see cref="AppCulture"/>, which is read from
    /// the saved language and so would test whatever the machine's last run left this app in.</remarks>
    public static IReadOnlyList<Choice> All(CultureInfo culture) => Sorted(Codes, culture);

    /// <summary>The languages the picker offers: Detect automatically first, and the rest in
    /// <see cref="AppCulture"/>. <paramref name="including"/>, when it is not one of the rest, is
    /// added, so a saved choice is never lost from the list.</summary>
    public static IReadOnlyList<Choice> Choices(string including) => Choices(including, AppCulture);

    /// <summary>The languages the picker offers: Detect automatically first, and the rest in
    /// <paramref name="culture"/>.</summary>
    /// <remarks>The version above reads the culture from the saved language, which would make a
    /// test read back whatever the machine's last run left this app in, so it is never called
    /// from one.</remarks>
    public static IReadOnlyList<Choice> Choices(string including, CultureInfo culture)
    {
        // An empty code is Detect automatically, added below, so it is never appended here. A
        // saved code outside the list, such as one no longer offered, is appended once and named
        // by its fallback.
        IReadOnlyList<string> codes = including.Length == 0 || Codes.Contains(including) ? Codes : [.. Codes, including];

        // Detect automatically is kept first rather than sorted among the names. Its empty code is
        // what a saved "no language" reads back as.
        return [new Choice("", L.T("Detect automatically")), .. Sorted(codes, culture)];
    }

    /// <summary><paramref name="codes"/>, each named in <paramref name="culture"/> and sorted by
    /// that name under <paramref name="culture"/>'s own comparison, ignoring case.</summary>
    private static IReadOnlyList<Choice> Sorted(IReadOnlyList<string> codes, CultureInfo culture)
        => Shown(culture, () =>
        {
            List<Choice> choices = [];
            // OrderBy is lazy. AddRange runs it here, inside Shown, so every name is read while
            // the culture is set. Returning the query itself would read the names after the
            // culture had been restored. OrderBy is stable, so two equal names keep the order of
            // Codes.
            choices.AddRange(codes.Select(code => new Choice(code, Name(code, culture, DisplayName)))
                .OrderBy(choice => choice.Name, StringComparer.Create(culture, CompareOptions.IgnoreCase)));
            return choices;
        });

    /// <summary>
    /// A code .NET does not know gives null here, which Name turns into the English name.
    /// </summary>
    private static string? DisplayName(string code) => Culture(code)?.DisplayName;

    /// <summary><paramref name="read"/> with <see cref="CultureInfo.CurrentUICulture"/> set to
    /// <paramref name="culture"/>, which the resource lookups and the word formatting read from,
    /// and their old value again once it is read.</summary>
    private static T Shown<T>(CultureInfo culture, Func<T> read)
    {
        CultureInfo previous = CultureInfo.CurrentUICulture;

        try
        {
            // CurrentUICulture belongs to the current thread or async flow, so this changes only
            // what this call reads.
            CultureInfo.CurrentUICulture = culture;

            return read();
        }
        finally
        {
            // Restored in finally, so an exception from read still leaves the caller's culture as
            // it was.
            CultureInfo.CurrentUICulture = previous;
        }
    }

    private static CultureInfo? Culture(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            // Only an unknown name is caught. Any other failure still propagates.
            return null;
        }
    }

    /// <param name="Code">The language code (e.g. "ca").</param>
    /// <param name="Name">Display name.</param>
    public sealed record Choice(string Code, string Name);
}
