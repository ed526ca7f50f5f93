using System;

namespace PelvoDor.Core;

/// <summary>One endpoint interaction: which API surface the agent used, and what became of it. The detail line is pure logic over <c>Date</c> and
/// <c>Client</c>, so the pane's rows and the tapped inspector never disagree about how a time reads.</summary>
public sealed record AgentActivity(DateTimeOffset Date, string Client, string Command, string? Failure)
{
    /// <summary>
    /// Fresh per construction, so records with identical values still compare unequal, while a
    /// with-copy keeps the same Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Only a null Failure counts as success; an empty message still marks a failure.
    /// </summary>
    public bool Succeeded => Failure is null;

    /// <summary>Both facts on one line — who, and when — in the same notation the rest of the app uses (a recording's own clock).</summary>
    public string Detail => $"{Client} · {LocalCalendar.Current.WallClock(Date).ToString("T", System.Globalization.CultureInfo.CurrentCulture)}";
}
