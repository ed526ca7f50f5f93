/*
 * Sets languages through AppLanguageSettings and checks the text that L.T and
 * ArchiveCalendar.CallsLabel give for Polish, Russian, the system default and an unknown code.
 * Catalogs come only from Platform. The test covers plural forms and the fallback to English text,
 * and resets L through UsePlatformStrings and Use when it ends.
 */
using System.Text;
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Library;

// L is the whole process's language, so this runs alone.
[CollectionDefinition(nameof(TranslationTests), DisableParallelization = true)]
public sealed class TranslationCollection;

[Collection(nameof(TranslationTests))]
public sealed class TranslationTests
{
    // The strings a platform hands in for a language; no catalog ships with Core.
    static Stream? Platform(string code) => code switch
    {
        "pl" => new MemoryStream(Encoding.UTF8.GetBytes("""
            {"{0} files on {1}": {"one": "{0} plik na {1}", "few": "{0} pliki na {1}", "many": "{0} plików na {1}", "other": "{0} pliku na {1}"}}
            """)),
        "en" => new MemoryStream(Encoding.UTF8.GetBytes("""
            {"{0} files on {1}": {"one": "{0} file on {1}", "other": "{0} files on {1}"}}
            """)),
        _ => null,
    };

    // The language as the app picks it: the saved choice, else the system's (here en-US).
    static void Choose(string code)
    {
        var settings = new InMemorySettingsStore();
        new AppLanguageSettings(settings, new TestMachine()).Apply(code);
        // The choice goes into the settings store, and a fresh AppLanguageSettings over that same
        // store is handed to L.
        L.Use(new AppLanguageSettings(settings, new TestMachine()));
    }

    [Fact]
    public void TextIsFormattedWithPluralFormsAndFallsBackToEnglish()
    {
        try
        {
            L.UsePlatformStrings(Platform);
            Choose("pl-PL");
            Assert.Equal("pl", L.Language);
            // These follow Polish plural rules: 12 takes many while 22 takes few, and a fraction
            // takes other.
            Assert.Equal(["1 plik na D", "3 pliki na D", "5 plików na D", "12 plików na D", "22 pliki na D", "0 plików na D", "1.5 pliku na D"],
                new object[] { 1, 3, 5, 12, 22, 0, 1.5 }.Select(count => L.T("{0} files on {1}", count, "D")));
            // The Polish catalog has no entry for this text, so the English wording is used.
            Assert.Equal("7 calls", ArchiveCalendar.CallsLabel(7));
            Assert.Equal("Speaker 2", L.T("Speaker {0}", 2));

            Choose("ru");
            // Russian has no catalog, so 21 takes the English other form.
            Assert.Equal(("ru", "21 files on D", "no calls"), (L.Language, L.T("{0} files on {1}", 21, "D"), ArchiveCalendar.CallsLabel(0)));

            Choose("");
            Assert.Equal(["1 file on D", "2 files on D", "1.0 files on D"],
                new object[] { 1, 2, 1.0m }.Select(count => L.T("{0} files on {1}", count, "D")));
            Choose("xx");
            Assert.Equal("en", L.Language);
        }
        finally
        {
            L.UsePlatformStrings(_ => null);
            L.Use("en");
        }
    }
}
