namespace PelvoDor.Core;

/// <summary>The machine facts sent with an account or usage request; null where unknown.</summary>
public interface IMachineDescription
{
    string DeviceName { get; }
    string? MachineModel { get; }
    string? ProcessorName { get; }
    string? OperatingSystem { get; }
}
