namespace PelvoDor.Core;

/// <summary>The platform's machine identifier; null where the machine has none.</summary>
public interface IHardwareIdentity
{
    string? HardwareId { get; }
}
