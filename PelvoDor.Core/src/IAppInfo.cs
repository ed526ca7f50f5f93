namespace PelvoDor.Core;

/// <summary>This build's version facts.</summary>
public interface IAppInfo
{
    string Version { get; }
    string Build { get; }
    string Distribution { get; }
}
