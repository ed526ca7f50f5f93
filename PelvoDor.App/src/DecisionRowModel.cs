namespace PelvoDor.App;

using System.Collections.Generic;
using System.Windows.Controls;
using PelvoDor.Core;

/// <summary>One of your marks on the recording, with what it was about.</summary>
/// <param name="Text">The transcript words in the passage.</param>
/// <param name="Comment">What you typed next to it, or nothing.</param>
/// <param name="Notes">What you noted by voice during it.</param>
/// <param name="AtSeconds">Where in the recording it was made, so the row can play it;
/// nothing where no audio accompanied it.</param>
public sealed record DecisionRowModel(string Text, string? Comment, IReadOnlyList<OwnerNoteModel> Notes, double? AtSeconds)
{
    /// <summary>True when there is a comment to show.</summary>
    public bool HasComment => Comment is not null;

    /// <summary>True when there are spoken notes to show.</summary>
    public bool HasNotes => Notes.Count > 0;

    /// <summary>True when the mark has a place in the recording, which is what makes the
    /// row playable.</summary>
    public bool HasTime => AtSeconds is not null;

    /// <summary>The place as it is shown, or nothing where the mark has none.</summary>
    public string Time => AtSeconds is { } at ? RecorderModel.Clock(TimeSpan.FromSeconds(at)) : "";

    /// <summary>The movement's annotation, so a screen reader says what the click does
    /// without the reader having to guess from the timestamp.</summary>
    public string PlayHint => L.T("Play from {0}", Time);
}
