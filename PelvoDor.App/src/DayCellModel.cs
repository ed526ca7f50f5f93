namespace PelvoDor.App;

/// <summary>One day of the month grid, with a dot for each of its first three calls.</summary>
public sealed record DayCellModel(
    DateOnly Date, string Text, bool InMonth, IReadOnlyList<int> Dots,
    bool HasCalls, bool IsToday, bool IsFuture, bool IsSelected, string Label);
