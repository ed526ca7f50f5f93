namespace PelvoDor.Core;

/// <summary>Where credentials are kept.</summary>
public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Delete(string key);
}
