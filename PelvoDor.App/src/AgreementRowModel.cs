using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// One row of the agreements list.
/// </summary>
public sealed record AgreementRowModel(
    Agreement Agreement, string Glyph, string? When, string? Error)
{
    public string Title => Agreement.Title;
    /// <summary>
    /// Wraps the quote in curly quotes. A null quote stays null, which makes HasQuote false.
    /// </summary>
    public string? Quote => Agreement.Quote is { } q ? $"“{q}”" : null;
    public bool HasQuote => Quote is not null;
    public bool HasError => Error is not null;

    /// <summary>True for an item already added.</summary>
    public bool IsAdded => Agreement.Status == AgreementStatus.Added;

    /// <summary>True for an item not yet added.</summary>
    public bool IsOpen => !IsAdded;
}
