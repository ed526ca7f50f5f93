using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;
using static System.StringComparer;

namespace PelvoDor.Core;

/// <summary>
/// One text's translation: a single text, its forms per plural category, or candidates chosen
/// by the kinds of the arguments it is formatted with.
/// </summary>
sealed class Translation
{
    /// <summary>
    /// Indexed by (int)PluralCategory, one slot per category. A category with no form of its own
    /// holds null and reads as Other.
    /// </summary>
    readonly string[]? forms;
    /// <summary>
    /// The candidates keyed by their arguments' kinds, space-separated (see <see cref="Translations.Entry"/>) -
    /// <c>null</c> for one translated simply or by count. The first is the default.
    /// </summary>
    readonly (string Kinds, Translation Text)[]? byArgumentKinds;

    public Translation(string other, string[]? forms = null)
    {
        Other = other;
        this.forms = forms;
    }

    /// <summary>
    /// Needs at least one candidate. The first supplies Other and the plural forms, so a caller
    /// that ignores argument kinds gets the default.
    /// </summary>
    public Translation((string Kinds, Translation Text)[] byArgumentKinds)
    {
        Other = byArgumentKinds[0].Text.Other;
        forms = byArgumentKinds[0].Text.forms;
        this.byArgumentKinds = byArgumentKinds;
    }

    /// <summary>The translation with no number to choose by.</summary>
    public string Other { get; }

    /// <summary>Whether any form varies with a number.</summary>
    public bool IsPlural => forms is not null;

    /// <summary>Every text this translation holds.</summary>
    public IEnumerable<string> Texts =>
        byArgumentKinds?.SelectMany(variant => variant.Text.Texts)
        ?? forms?.OfType<string>()
        ?? new[] { Other };

    /// <summary>The form for a number in that category - <see cref="Other"/> where it has no form of its own.</summary>
    public string For(PluralCategory category) => forms?[(int)category] ?? Other;

    /// <summary>The candidate whose kinds match these arguments' - this one when it has no candidates, the first where none matches.</summary>
    public Translation For(object[] arguments)
    {
        if (byArgumentKinds is null)
        {
            return this;
        }
        // For the arguments (3, "Ana") this is "integer text". With no arguments it is the empty
        // string, which only a candidate keyed "" matches.
        var kinds = string.Join(' ', arguments.Select(Kind));
        foreach (var (candidate, translation) in byArgumentKinds)
        {
            if (candidate == kinds)
            {
                return translation;
            }
        }
        return byArgumentKinds[0].Text;
    }

    /// <summary>
    /// Anything that isn't a built-in numeric type counts as text, bool and char included.
    /// </summary>
    static string Kind(object argument) => argument switch
    {
        sbyte or byte or short or ushort or int or uint or long or ulong => "integer",
        float or double or decimal => "decimal",
        _ => "text",
    };
}

/// <summary>
/// The set of strings a locale shows, read from one JSON manifest per locale per target kind.
/// </summary>
/// <remarks>
/// <para>
/// English is the source language: a key is the English text, and an English that no set holds is
/// shown as written.
/// </para>
/// <para>
/// A translation that fails to format with its arguments falls back to the English formatted with them.
/// </para>
/// </remarks>
sealed class Translations
{
    /// <summary>The source language and the fallback.</summary>
    public const string English = "en";
    /// <summary>The target kinds, in precedence: where a string is in both, the specific one's wins.</summary>
    static readonly string[] Sets = ["Strings", "WindowsStrings"];
    /// <summary>Where a locale's strings the platform carries are read from - see <see cref="UsePlatformStrings"/>.</summary>
    static volatile Func<string, Stream?>? platformStrings;

    /// <summary>
    /// Keyed by the code exactly as asked, so "fr" and "FR" are read and cached separately.
    /// </summary>
    static readonly ConcurrentDictionary<string, Translations> Loaded = new(Ordinal);
    static readonly int Categories = Enum.GetValues<PluralCategory>().Length;

    readonly FrozenDictionary<string, Translation> entries;
    readonly Func<PluralOperands, PluralCategory> plural;
    readonly Translations? fallback;

    Translations(string code)
    {
        Code = code;
        entries = Read(code);
        plural = PluralRules.For(code);
        // English's own fallback is null, which ends the chain. A string English lacks is then
        // formatted as written.
        fallback = code is English ? null : For(English);
    }

    /// <summary>The translations for <paramref name="code"/> - read once and kept.</summary>
    public static Translations For(string code) => Loaded.GetOrAdd(code, static code => new Translations(code));

    /// <summary>The locale these strings come from.</summary>
    public string Code { get; }

    /// <summary>The manifests' strings, keyed by their English. A key written more than once - the specific set over the generic - holds its last reading.</summary>
    public IReadOnlyDictionary<string, Translation> Entries => entries;

    /// <summary>
    /// Sets where a locale's strings the platform carries are read from - <paramref name="ofLanguage"/>
    /// gives the stream for a code, or <c>null</c> where there is none. They are read after the
    /// manifests, so they win where a string is in both. The locales read so far are dropped, to be
    /// read again with it.
    /// </summary>
    public static void UsePlatformStrings(Func<string, Stream?> ofLanguage)
    {
        platformStrings = ofLanguage;
        // Clearing after the new source is set means any locale read again sees it. Instances
        // already handed out keep the strings they read.
        Loaded.Clear();
    }

    /// <summary>The plural category a number falls in, under this locale's rules - <see cref="PluralCategory.Other"/> where it has no plural operands.</summary>
    public PluralCategory Category(object number)
    {
        return PluralOperands.Of(number) is { } operands ? plural(operands) : PluralCategory.Other;
    }

    /// <summary>
    /// <paramref name="english"/> in this locale, formatted with <paramref name="arguments"/> - the
    /// English itself where neither the locale nor English holds it. A plural translation takes the
    /// form this locale's rule files the first number among the arguments under.
    /// </summary>
    public string Format(string english, object[] arguments)
    {
        if (entries.TryGetValue(english, out var translation))
        {
            // The candidate is picked by argument kinds first, then its plural form by the first
            // number, and only then formatted.
            var chosen = Formatted(Chosen(translation.For(arguments), arguments), arguments);
            if (chosen is not null)
            {
                return chosen;
            }
        }
        // A translation that is missing or rejects these arguments goes to English, and English's
        // own miss goes to the key formatted as written.
        return fallback?.Format(english, arguments) ?? string.Format(CultureInfo.InvariantCulture, english, arguments);
    }

    /// <summary>The text of <paramref name="english"/> in this locale (<paramref name="english"/> itself where neither locale nor English holds it).</summary>
    public string Text(string english)
    {
        // A plural entry gives its other form here, since there is no number to choose by.
        return entries.TryGetValue(english, out var translation) ? translation.Other : fallback?.Text(english) ?? english;
    }

    /// <summary>The form of <paramref name="translation"/> for the first number among the arguments - its <see cref="Translation.Other"/> where it isn't plural or there is no number.</summary>
    string Chosen(Translation translation, object[] arguments)
    {
        return translation.IsPlural && PluralOperands.FirstOf(arguments) is { } operands
            ? translation.For(plural(operands))
            : translation.Other;
    }

    /// <summary><paramref name="format"/> formatted with the arguments, or <c>null</c> where it doesn't fit them.</summary>
    static string? Formatted(string format, object[] arguments)
    {
        // Only FormatException is caught, as when a translation cites {2} but two arguments are
        // given. Any other exception propagates.
        try
        {
            return string.Format(CultureInfo.InvariantCulture, format, arguments);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    static FrozenDictionary<string, Translation> Read(string code)
    {
        var read = new Dictionary<string, Translation>(Ordinal);
        // Later writes replace earlier ones, so WindowsStrings wins over Strings, and the platform
        // stream, read last, wins over both.
        foreach (var set in Sets)
        {
            // For French this is Strings.fr.json. A missing resource gives null, which Add skips.
            using var stream = typeof(Translations).Assembly.GetManifestResourceStream($"{set}.{code}.json");
            Add(stream, read);
        }
        using var platform = platformStrings?.Invoke(code);
        Add(platform, read);
        return read.ToFrozenDictionary(Ordinal);
    }

    static void Add(Stream? written, Dictionary<string, Translation> read)
    {
        if (written is null)
        {
            return;
        }
        // Malformed JSON throws out of the constructor, and GetOrAdd then caches nothing for the
        // code, so the next For tries again. A root that isn't an object throws from
        // EnumerateObject.
        using var manifest = JsonDocument.Parse(written);
        foreach (var entry in manifest.RootElement.EnumerateObject())
        {
            // An entry that reads as nothing leaves any earlier set's reading of that key in
            // place.
            if (Entry(entry.Value) is { } translation)
            {
                read[entry.Name] = translation;
            }
        }
    }

    /// <summary>
    /// One entry of a manifest - its text, or its forms keyed by plural category names, or
    /// candidates keyed by the kinds of the arguments they are formatted with.
    /// </summary>
    static Translation? Entry(JsonElement written)
    {
        // An object whose keys are all category names with string values is read as plural forms.
        // Only an object that fails that is read as argument-kind candidates.
        if (Text(written) is { } text)
        {
            return text;
        }
        if (written.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }
        var candidates = new List<(string Kinds, Translation Text)>();
        foreach (var candidate in written.EnumerateObject())
        {
            // A candidate whose value is neither a string nor a set of plural forms is dropped.
            if (Text(candidate.Value) is { } translation)
            {
                candidates.Add((candidate.Name, translation));
            }
        }
        // An empty list gives null, keeping the candidates constructor's rule that there is at
        // least one.
        return candidates.Count is > 0 ? new(candidates.ToArray()) : null;
    }

    static Translation? Text(JsonElement written)
    {
        if (written.ValueKind is JsonValueKind.String)
        {
            return new(written.GetString() ?? "");
        }
        if (written.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }
        // Slots the manifest doesn't fill stay null and fall back to Other in Translation.For.
        var forms = new string?[Categories];
        foreach (var form in written.EnumerateObject())
        {
            // One bad key rejects the whole object, which Entry may then still take as candidates.
            if (form.Value.ValueKind is not JsonValueKind.String || !Category(form.Name, out var category))
            {
                return null;
            }
            forms[(int)category] = form.Value.GetString();
        }
        // The other form is required; without it the object is not a plural translation.
        return forms[(int)PluralCategory.Other] is not { } other
            ? null
            : new(other, forms);
    }

    static bool Category(string name, out PluralCategory category)
    {
        // Enum.TryParse also accepts numbers such as "1", which IsDefined would pass when defined,
        // so a leading digit is refused. An empty name fails TryParse first, before name[0] is
        // read.
        return Enum.TryParse(name, ignoreCase: true, out category)
            && Enum.IsDefined(category)
            && !char.IsAsciiDigit(name[0]);
    }
}
