namespace PelvoDor.App;

/// <summary>One microphone to record: the name the user sees and the device that captures it.</summary>
public sealed record MicChoice(string Name, string? DeviceID)
{
    /// <summary>What a recording stores as it names its microphone: empty when they record the
    /// default microphone.</summary>
    public string Id => DeviceID ?? "";
}
