namespace PelvoDor.Core;

/// <summary>The recorder as agent commands see it.</summary>
public interface IAgentRecorder
{
    bool IsRecording { get; }
    bool IsBusy { get; }
    bool AutoRecord { get; set; }
    string? AutoStatus { get; }
    string? Message { get; }
    string? LastFile { get; }
    TimeSpan Elapsed { get; }
    float AppLevel { get; }
    float MicLevel { get; }
    /// <summary>
    /// The boolean result tells the agent whether a recording actually started.
    /// </summary>
    Task<bool> StartForAgent(string client, string? source);
    Task StopAsync();
}
