using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// Secrets kept in one file, encrypted with Windows Data Protection for this user: only this
/// user on this PC can read it back.
/// </summary>
public sealed class ProtectedSecretStore : ISecretStore
{
    // Ties the encrypted file to this use, so another program's protected data does not decrypt as ours.
    private static readonly byte[] Entropy = "PelvoDor secrets"u8.ToArray();

    private readonly string path;
    private readonly Lock gate = new();
    private readonly Dictionary<string, string> values = [];

    public ProtectedSecretStore(string path)
    {
        this.path = path;
        // A missing file starts empty; so does one that can't be read or decrypted, which the next write replaces.
        if (!File.Exists(path)) return;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            values = JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or CryptographicException or JsonException) { }
    }

    public string? Get(string key)
    {
        using (gate.EnterScope())
            return values.GetValueOrDefault(key);
    }

    public void Set(string key, string value)
    {
        using (gate.EnterScope())
        {
            values[key] = value;
            Save();
        }
    }

    public void Delete(string key)
    {
        using (gate.EnterScope())
            if (values.Remove(key)) Save();
    }

    private void Save()
    {
        if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);
        var sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(values), Entropy, DataProtectionScope.CurrentUser);
        // Written beside the file and moved over it, so an interrupted write keeps the old secrets.
        var partial = path + ".part";
        File.WriteAllBytes(partial, sealedBytes);
        File.Move(partial, path, overwrite: true);
    }
}
