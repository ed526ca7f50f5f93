using System.Text;

namespace PelvoDor.Core;

/// <summary>
/// The translated terms that remain in C#: the middle's own vocabulary, which is
/// what lets the desktop CLI and plain .NET tests run the whole stack in any language.
///
/// A source with no translation in the language in use falls back to the source
/// itself: a new text reads in English until somebody translates it, which says
/// what happened where an empty string would hide everything that depends on it.
/// </summary>
public static class L
{
    /// <summary>The language currently in use, as its catalog code: "en", "zh-Hans", …</summary>
    public static string Language => active.Code;

    /// <summary>
    /// Uses a language, Apple identifiers accepted: English for an empty code or
    /// anything the app does not support.
    /// </summary>
    public static void Use(string language)
    {
        string code = AppLanguage.Supported(language) ?? "en";
        // This is one assignment to the volatile field, so another thread sees either the old
        // catalog or the new one whole.
        active = Translations.For(code);
    }

    /// <summary>Uses the in-use language: the person's, else the system's.</summary>
    public static void Use(AppLanguageSettings settings) => Use(settings.InUse);

    /// <summary>
    /// Folds a platform's own bundles in. <c>ofLanguage</c> returns the strings
    /// file for a catalog code, or null where there is none.
    /// </summary>
    public static void UsePlatformStrings(Func<string, Stream?> ofLanguage)
    {
        Translations.UsePlatformStrings(ofLanguage);
        // The catalog is fetched again after folding in, so the language already in use picks up
        // the platform strings. The order matters.
        active = Translations.For(active.Code);
    }

    /// <summary>
    /// The text of a source string in the language in use, or the source itself
    /// where no translation is available: the source is what the app ships.
    /// </summary>
    public static string T(string english) => active.Text(english);

    /// <summary>
    /// The text of a source string in the language in use, with its formatting
    /// filled from the arguments the source string indexes.
    /// </summary>
    public static string T(string english, params object[] arguments)
        => active.Format(english, arguments);

    /// <summary>
    /// English is used until Use is first called.
    /// </summary>
    private static volatile Translations active = Translations.For("en");
}

public static class AppLanguage
{
    /// <summary>
    /// Supported matches on the Script column. A language with two rows, as Chinese has, is told
    /// apart only by its script.
    /// </summary>
    private static readonly Known[] languages =
    [
        new("ar", "العربية", "Arabic", "Arab"),
        new("cs", "Čeština", "Czech", "Latn"),
        new("da", "Dansk", "Danish", "Latn"),
        new("de", "Deutsch", "German", "Latn"),
        new("en", "English", "English", "Latn"),
        new("es", "Español", "Spanish", "Latn"),
        new("fr", "Français", "French", "Latn"),
        new("he", "עברית", "Hebrew", "Hebr"),
        new("hi", "हिन्दी", "Hindi", "Deva"),
        new("id", "Bahasa Indonesia", "Indonesian", "Latn"),
        new("it", "Italiano", "Italian", "Latn"),
        new("ja", "日本語", "Japanese", "Jpan"),
        new("ko", "한국어", "Korean", "Kore"),
        new("lt", "Lietuvių", "Lithuanian", "Latn"),
        new("nl", "Nederlands", "Dutch", "Latn"),
        new("pl", "Polski", "Polish", "Latn"),
        new("pt-BR", "Português (Brasil)", "Portuguese (Brazil)", "Latn"),
        new("ru", "Русский", "Russian", "Cyrl"),
        new("sv", "Svenska", "Swedish", "Latn"),
        new("th", "ไทย", "Thai", "Thai"),
        new("tr", "Türkçe", "Turkish", "Latn"),
        new("uk", "Українська", "Ukrainian", "Cyrl"),
        new("vi", "Tiếng Việt", "Vietnamese", "Latn"),
        new("zh-Hans", "简体中文", "Chinese, Simplified", "Hans"),
        new("zh-Hant", "繁體中文", "Chinese, Traditional", "Hant"),
    ];

    /// <summary>The catalog codes the app translates into, "en" included.</summary>
    public static IReadOnlyList<string> Codes { get; } = [.. languages.Select(language => language.Code)];

    /// <summary>The catalog codes ordered by autonym, so select menus are stable across targets.</summary>
    public static IReadOnlyList<string> ByNativeName =>
        [.. Codes.OrderBy(NativeName, Comparer<string>.Create(Strings.LocalizedStandardCompare))];

    /// <summary>
    /// The catalog code an Apple preferred-language identifier selects: the
    /// identifier itself where it is in the catalog, else its language, and for
    /// Chinese the script or else the region, whether canonical or spelled zh-TW
    /// or zh-CN. Null where the language is not one the app translates into.
    /// </summary>
    public static string? Supported(string identifier)
    {
        // Exact catalog codes such as "pt-BR" or "zh-Hant" return at once, before any splitting.
        if (Codes.Contains(identifier)) return identifier;

        string[] subtags = identifier.Split('-', '_');
        // The template only supplies a length. A two-character template finds the first later
        // subtag of two ASCII letters, a region; a four-character one finds a script. "zh_Hant_TW"
        // gives script Hant and region TW.
        string? Subtag(string[] accept) => subtags.Skip(1).FirstOrDefault(subtag
            => subtag.Length == accept[0].Length && subtag.All(character => char.IsAsciiLetter(character)));

        string language = subtags[0].ToLowerInvariant() switch
        {
            "iw" => "he", // the retired code for Hebrew
            "in" => "id", // the retired code for Indonesian
            string other => other
        };
        // A numeric region such as 419 is not taken as a region.
        string? region = Subtag(["--"]), script = Subtag(["----"]);
        // Without an explicit script, Chinese takes it from the region (zh-TW,
        // zh-HK and zh-MO read as Hant, any other as Hans), and every other
        // language takes the script of its catalog entry.
        if (script == null)
            script = language == "zh"
                ? TraditionalChineseRegions.Contains(region?.ToUpperInvariant()) ? "Hant" : "Hans"
                : languages.FirstOrDefault(known => LanguageOf(known.Code) == language)?.Script;
        // The script compares without case, so "zh-hant" reads as zh-Hant. Likewise "zh-SG" gives
        // zh-Hans, "en-GB" gives en, and "pt-PT" gives pt-BR, the only Latin row for Portuguese.
        return languages.FirstOrDefault(known =>
            LanguageOf(known.Code) == language
            && string.Equals(known.Script, script, StringComparison.OrdinalIgnoreCase))?.Code;
    }

    /// <summary>
    /// The language the app shows: the person's choice if there is one (any
    /// shape, counting one the app does not ship, which then shows English),
    /// else the first system language the app supports, else English. The middle
    /// owns this rule for every target it serves.
    /// </summary>
    public static string Shown(string choice, IEnumerable<string> systemLanguages)
    {
        // A choice is returned as it stands, without checking it against the catalog.
        if (choice.Length > 0) return choice;
        // System languages go through Supported, so the first one the catalog maps wins. With
        // none, the result is English.
        return systemLanguages.Select(Supported).FirstOrDefault(code => code != null) ?? "en";
    }

    /// <summary>
    /// A language's name in the language, for menus and the local transcription
    /// prompts; the identifier when the catalog has no name and the system has none.
    /// </summary>
    public static string NativeName(string code) =>
        languages.FirstOrDefault(language => language.Code == code)?.NativeName
        ?? Culture(code)?.NativeName ?? code;

    /// <summary>
    /// A language's name in English, for the remote speech transcription of
    /// languages without a prompt of their own: the code when neither the
    /// catalog nor the system names it.
    /// </summary>
    public static string EnglishName(string code) =>
        languages.FirstOrDefault(language => language.Code == code)?.EnglishName
        ?? Culture(code)?.EnglishName ?? code;

    /// <summary>
    /// Whether a language is written right to left, for the interface's text
    /// direction, read from the language of a code or identifier.
    /// </summary>
    public static bool IsRightToLeft(string code) => RightToLeft.Contains(LanguageOf(code));

    /// <summary>An identifier's language as a catalog code names it: the first subtag, lower-cased.</summary>
    public static string LanguageOf(string identifier) => identifier.Split('-', '_')[0].ToLowerInvariant();

    /// <summary>
    /// The representative culture of an app language code, for the target whose
    /// formats cannot take an Apple language identifier. Where no culture is
    /// known for the language the system's culture is used.
    /// </summary>
    public static System.Globalization.CultureInfo FormattingCulture(string inUse, System.Globalization.CultureInfo system)
    {
        // A system on the language the app is in keeps its own formats, down to
        // the region the script is spelled for.
        if (Supported(system.Name) == inUse) return WithGregorianMonths(system);
        // This takes the first two-letter subtag of the system culture: "en-CH" gives CH.
        string? region = system.Name.Split('-', '_').Skip(1).FirstOrDefault(subtag
            => subtag.Length == 2 && subtag.All(character => char.IsAsciiLetter(character)));
        // The system's region joins the language in use, unless the code already
        // names a region of its own (pt-BR).
        bool scriptTakesRegion = inUse.Split('-').Skip(1).Any(subtag => subtag.Length == 2);
        // With "de" in use on an en-CH system, this tries de-CH, then de, then the system culture.
        // "pt-BR" skips the first step and goes straight to pt-BR.
        return WithGregorianMonths(
            (region == null || scriptTakesRegion ? null : Culture(inUse + "-" + region.ToUpperInvariant())) ?? Culture(inUse) ?? system);
    }

    /// <summary>
    /// The culture with the Gregorian calendar, where its default calendar is
    /// another and it offers a Gregorian one.
    /// </summary>
    public static System.Globalization.CultureInfo WithGregorianMonths(System.Globalization.CultureInfo culture)
    {
        // Only month and day are compared, so a calendar that differs only in how it numbers years
        // counts as Gregorian and is kept.
        DateTime probe = new(2026, 11, 30);
        System.Globalization.Calendar calendar = culture.DateTimeFormat.Calendar;
        if (calendar.GetMonth(probe) == probe.Month && calendar.GetDayOfMonth(probe) == probe.Day)
            return culture;
        System.Globalization.GregorianCalendar? gregorian = culture.OptionalCalendars
            .OfType<System.Globalization.GregorianCalendar>().FirstOrDefault();
        if (gregorian == null) return culture;
        // Cultures from GetCultureInfo are read-only, so the calendar is set on a clone, which
        // ReadOnly then seals. The Gregorian calendar came from OptionalCalendars, the only
        // calendars the format accepts.
        System.Globalization.CultureInfo adjusted = (System.Globalization.CultureInfo)culture.Clone();
        adjusted.DateTimeFormat.Calendar = gregorian;
        return System.Globalization.CultureInfo.ReadOnly(adjusted);
    }

    /// <summary>
    /// How a text starts, to the Unicode bidirectional algorithm: right to left
    /// where its first letter is in a right-to-left script, left to right where
    /// it is in any other, and null where there is no letter — digits and
    /// punctuation never say how a text runs.
    /// </summary>
    public static bool? StartsRightToLeft(string text)
    {
        // Enumerating runes tests a scalar above 0xFFFF, such as one in the historic blocks,
        // whole. The first letter decides: "123 שלום" is right to left.
        foreach (System.Text.Rune rune in text.EnumerateRunes())
            if (System.Text.Rune.IsLetter(rune)) return IsRightToLeftScript(rune.Value);
        return null;
    }

    /// <summary>The scalars of the right-to-left scripts: Hebrew, the Arabic script's blocks, and the historic right-to-left blocks.</summary>
    private static bool IsRightToLeftScript(int scalar) => scalar is
        >= 0x0590 and <= 0x08FF or // Hebrew and the Arabic script's blocks
        >= 0xFB1D and <= 0xFDFF or // the Hebrew and Arabic presentation forms
        >= 0xFE70 and <= 0xFEFF or // the Arabic presentation forms
        >= 0x10800 and <= 0x10FFF or // the Lydian, Phoenician and kin
        >= 0x1E800 and <= 0x1EFFF; // the Mende Kikakui and the Adlam

    private static System.Globalization.CultureInfo? Culture(string code)
    {
        // GetCultureInfo throws for a name it does not know. Returning null lets callers chain
        // their fallbacks.
        try { return System.Globalization.CultureInfo.GetCultureInfo(code); }
        catch (System.Globalization.CultureNotFoundException) { return null; }
    }

    /// <summary>The regions whose Chinese is written in the Traditional script.</summary>
    private static readonly string[] TraditionalChineseRegions = ["TW", "HK", "MO"];

    /// <summary>The languages written right to left, by their catalog language.</summary>
    private static readonly string[] RightToLeft = ["ar", "he"];

    /// <summary>A language's row in the catalog.</summary>
    private sealed record Known(string Code, string NativeName, string EnglishName, string Script);
}

/// <summary>
/// The app language setting. It is saved under the keys the platforms also read,
/// so every platform agrees on it.
/// </summary>
public sealed class AppLanguageSettings
{
    /// <summary>The preferred-language list the platforms read, under the key Cocoa agreed on.</summary>
    public const string LanguagesKey = "AppleLanguages";

    /// <summary>The text direction the choice implies.</summary>
    public const string TextDirectionKey = "AppleTextDirection";

    private readonly ISettingsStore settings;
    private readonly ISystemLanguages system;

    public AppLanguageSettings(ISettingsStore settings, ISystemLanguages system)
    {
        this.settings = settings;
        this.system = system;
        // InUse is fixed here. A later Apply changes what is saved, not this instance's InUse.
        InUse = AppLanguage.Shown(Chosen, SystemLanguages);
    }

    /// <summary>The language the app shows now: the person's choice, else the system's, else English.</summary>
    public string InUse { get; }

    /// <summary>The person's choice: empty where they asked for the system's language.</summary>
    public string Chosen =>
        (settings.GetStrings(LanguagesKey) ?? Array.Empty<string>())
            .Select(AppLanguage.Supported).FirstOrDefault(code => code != null) ?? "";

    /// <summary>The system's preferred languages right now, in Apple's identifier shape.</summary>
    public IReadOnlyList<string> SystemLanguages => system.PreferredLanguages;

    /// <summary>
    /// Whether the system's top preference is in the catalog: whether the offer
    /// would have anything to offer.
    /// </summary>
    public bool SpeaksSystemLanguage =>
        SystemLanguages.Count > 0 && AppLanguage.Supported(SystemLanguages[0]) != null;

    /// <summary>The language the app would show given a choice, for the picker's caption.</summary>
    public string Shown(string choice) => AppLanguage.Shown(choice, SystemLanguages);

    /// <summary>The language of the system's preferred language, where it has one.</summary>
    public string? SystemLanguageCode =>
        SystemLanguages.Count > 0 ? AppLanguage.LanguageOf(SystemLanguages[0]) : null;

    /// <summary>
    /// Applies a choice: a language code is saved with its text direction; an
    /// empty code clears both, leaving the app to the system's language. Marks
    /// the offer settled first, so a person who answered the offer is not asked again.
    /// </summary>
    public void Apply(string code)
    {
        LanguageOffer.MarkMade(settings);
        // Removing both keys, rather than storing empty values, is what makes Chosen read "".
        if (code.Length == 0)
        {
            settings.Remove(LanguagesKey);
            settings.Remove(TextDirectionKey);
            return;
        }
        // The code is saved as a one-item list, the shape Chosen reads.
        settings.Set(LanguagesKey, [code]);
        // The direction comes from the language subtag alone: "ar-EG" saves true.
        settings.Set(TextDirectionKey, AppLanguage.IsRightToLeft(code));
    }
}
