using PelvoDor.Core;

namespace PelvoDor.Core;

/// <summary>
/// One hit of a transcript search: the matched recording and a <see cref="Snippet"/> of its
/// transcript.
/// </summary>
public sealed record SearchResult(Recording Recording, string Snippet)
{
    /// <summary><see cref="Recording.RowID"/>, the hit's identity to a table of <see cref="SearchResult"/>s.</summary>
    public long Id => Recording.RowID;
}
