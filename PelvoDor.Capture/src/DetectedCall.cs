namespace PelvoDor.Capture;

/// <summary>A call-detection signal.</summary>
/// <param name="Label">What was observed.</param>
public sealed record DetectedCall(string Label, AudioSource Source);

/// <summary>What a <see cref="DetectedCall"/> is observed on.</summary>
public abstract record AudioSource
{
    /// <summary>The whole-system mix.</summary>
    public sealed record SystemAudio : AudioSource;

    /// <summary>A single process's audio.</summary>
    public sealed record Application(uint ProcessId, string ExecutableName) : AudioSource;
}
