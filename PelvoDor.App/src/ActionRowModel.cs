using System;
using System.Collections.Generic;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// One row of the actions panel. Clicking jumps to <see cref="AtSeconds"/>;
/// the dot toggles the done flag.
/// </summary>
public sealed record ActionRowModel(
    int Index, string Text, bool Done,
    string? Owner, string? OwnerInk,
    string? Due,
    double? AtSeconds)
{
    public bool HasOwner => Owner is not null;
    public bool HasDue => Due is not null;
    /// <summary>
    /// True when either an owner or a due date is present.
    /// </summary>
    public bool HasDetails => HasOwner || HasDue;

    /// <summary>The mark as clock text - "" where there is no mark.</summary>
    public string Time => AtSeconds is { } s ? RecorderModel.Clock(TimeSpan.FromSeconds(s)) : "";

    /// <summary>What the whole row does.</summary>
    public string PlayHint => L.T("Play from {0}", Time);
    /// <summary>
    /// The hint names what the click will do, which is the opposite of the current state.
    /// </summary>
    public string DoneHint => Done ? L.T("Mark as not done") : L.T("Mark as done");
    /// <summary>
    /// A row that is not done gets no glyph.
    /// </summary>
    public string DoneGlyph => Done ? Glyph.Check : "";
}

/// <summary>A cluster of action items under one topic.</summary>
public sealed record ActionGroupModel(string? Topic, IReadOnlyList<ActionRowModel> Rows)
{
    public bool HasTopic => Topic is not null;
}
