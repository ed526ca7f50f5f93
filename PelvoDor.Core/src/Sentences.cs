namespace PelvoDor.Core;

/// <summary>Sentence boundaries in prose.</summary>
public static class Sentences
{
    /// <summary>
    /// The text up to and including the first sentence end (".", "!", "?", "…" or a line break)
    /// that is followed by whitespace or the end; the whole text when it has none.
    /// </summary>
    public static string First(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character is '\n' or '\r') return text[..index];
            if (character is '.' or '!' or '?' or '…' or '。' or '！' or '？'
                && (index + 1 == text.Length || char.IsWhiteSpace(text[index + 1]) || character is '。' or '！' or '？'))
                return text[..(index + 1)];
        }
        return text;
    }
}
