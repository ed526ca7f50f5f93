using System.Collections.Generic;

namespace PelvoDor.App;

/// <summary>
/// A cluster of decisions under one topic. Pure data; touches no window or
/// notifier.
/// </summary>
public sealed record DecisionGroupModel(string? Topic, IReadOnlyList<DecisionRowModel> Rows)
{
    /// <summary>
    /// Only a null topic counts as missing; the topic text itself is never checked.
    /// </summary>
    public bool HasTopic => Topic is not null;
}
