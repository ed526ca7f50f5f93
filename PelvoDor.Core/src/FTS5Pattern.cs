namespace PelvoDor.Core;

/// <summary>
/// Typed text as the search index's FTS5 MATCH pattern.
/// </summary>
static class FTS5Pattern
{
    /// <summary>
    /// The pattern matching every token of the text as a prefix: each run of
    /// ASCII letters, digits and non-ASCII characters becomes an unquoted prefix
    /// term, its ASCII letters lower-cased so no term reads as an operator.
    /// Everything else — operators, quotes, parentheses, punctuation, control
    /// text — is dropped, which is what makes the pattern safe to pass from
    /// search text. Null where nothing survives, where no search runs.
    /// </summary>
    public static string? MatchingAllPrefixesIn(string text)
    {
        // For example, Foo-Bar "OR" becomes foo* bar* or*. Lower-casing matters because FTS5 reads
        // only upper-case AND, OR, NOT and NEAR as operators.
        List<string> tokens = AsciiTokens(text);
        // Empty text, or text that is all punctuation, gives null.
        if (tokens.Count == 0) return null;
        return string.Join(" ", tokens.Select(token => token + "*"));
    }

    /// <summary>The maximal runs of ASCII letters or digits and non-ASCII characters, ASCII letters lower-cased.</summary>
    private static List<string> AsciiTokens(string text)
    {
        List<string> tokens = new();
        int start = -1;
        // The loop runs one step past the end so a run that reaches the end of the text is still
        // closed.
        for (int i = 0; i <= text.Length; i++)
        {
            // Every UTF-16 unit at 128 or above counts, surrogate halves included, so a pair is
            // never split between tokens.
            bool match = i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] >= 128);
            if (match && start < 0) start = i;
            if (!match && start >= 0)
            {
                tokens.Add(string.Concat(text.Substring(start, i - start)
                    .Select(character => char.IsAsciiLetterUpper(character) ? char.ToLowerInvariant(character) : character)));
                start = -1;
            }
        }
        return tokens;
    }
}
