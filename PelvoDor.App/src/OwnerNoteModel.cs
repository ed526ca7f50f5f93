namespace PelvoDor.App;

using PelvoDor.Core;
using System.Windows;

/// <summary>The words between two notes, with the name spoken mid-stretch set as a
/// chip between them rather than among them.</summary>
/// <param name="Before">The words said just before the name; nothing where it opens
/// the passage.</param>
/// <param name="Name">The spoken name itself, or nothing where the passage was taken
/// without one.</param>
/// <param name="After">The words said just after it; the whole passage where no name
/// was spoken.</param>
/// <param name="Ink">The ink drawn by hand, exactly as captured; nothing where none
/// was drawn.</param>
public sealed record OwnerNoteModel(string Before, string? Name, string? After, string? Ink);
