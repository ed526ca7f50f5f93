namespace PelvoDor.App;

/// <summary>Where the audio test in settings stands: not started, recording, ended with what came
/// through, or failed to start.</summary>
public abstract record AudioTest
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this one, so these
    /// four are the only states a test can be in.
    /// </summary>
    private AudioTest() { }

    /// <summary>No test under way.</summary>
    public sealed record Idle : AudioTest;

    /// <summary>The test is recording.</summary>
    public sealed record Running : AudioTest;

    /// <summary>The test has ended and they can listen back; whether their side and the other side
    /// each came through.</summary>
    public sealed record Done(bool Me, bool Them) : AudioTest;

    /// <summary>The test could not be recorded; the message says why.</summary>
    public sealed record Failed(string Message) : AudioTest;
}
