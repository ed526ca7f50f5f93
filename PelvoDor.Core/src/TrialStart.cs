namespace PelvoDor.Core;

// The outcome of starting the backend trial: it either opens, is refused, or fails.

public abstract record TrialStart
{
    /// <summary>
    /// Only the three nested outcomes can derive from TrialStart.
    /// </summary>
    private TrialStart() { }

    public sealed record Started : TrialStart;
    public sealed record Refused(string Message) : TrialStart;
    public sealed record Failed(string Message) : TrialStart;
}
