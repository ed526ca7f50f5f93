namespace PelvoDor.Core;

/// <summary>A diagnostic sink, consumer-owned so each host can keep its
/// own format and rollover.</summary>
public interface IAppLog
{
    /// <summary>Appends one line.</summary>
    public void Write(string message);
}

/// <summary>The sink for callers that have no file record to keep: a
/// write that goes nowhere.</summary>
public sealed class NoLog : IAppLog
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoLog Instance = new NoLog();

    public void Write(string message)
    {
    }
}
