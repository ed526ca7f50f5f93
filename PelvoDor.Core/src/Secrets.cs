using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvoDor.Core;

/// <summary>A plain-memory store for tests; platforms substitute their OS secret store.</summary>
public sealed class InMemorySecretStore : ISecretStore
{
    /// <summary>
    /// The lock guards the dictionary, which is not safe for concurrent use.
    /// </summary>
    readonly Lock gate = new();
    readonly Dictionary<string, string> values = [];

    public string? Get(string key)
    {
        using (gate.EnterScope())
            return values.GetValueOrDefault(key);
    }

    public void Set(string key, string value)
    {
        using (gate.EnterScope())
            values[key] = value;
    }

    public void Delete(string key)
    {
        using (gate.EnterScope())
            values.Remove(key);
    }
}

public static class SecretStoreExtensions
{
    /// <summary>Clearing a credential and storing one are the same call to the caller.</summary>
    public static void SetOrDelete(this ISecretStore secrets, string key, string? value)
    {
        // An empty string deletes just as null does, so an empty credential is never stored.
        if (string.IsNullOrEmpty(value))
            secrets.Delete(key);
        else
            secrets.Set(key, value);
    }
}

/// <summary>The settings surface: JSON values keyed by name.</summary>
public interface ISettingsStore
{
    JsonElement? Get(string key);
    void Set(string key, JsonElement value);
    void Remove(string key);
}

/// <summary>Typed reads and writes over the settings' JSON values.</summary>
public static class SettingsStoreExtensions
{
    public static string? GetString(this ISettingsStore settings, string key)
        => JsonRead.AsString(settings.Get(key));

    public static bool GetBool(this ISettingsStore settings, string key)
        => settings.GetOptionalBool(key) ?? false;

    public static bool? GetOptionalBool(this ISettingsStore settings, string key)
        => JsonRead.AsBool(settings.Get(key));

    public static long? GetInteger(this ISettingsStore settings, string key)
        => JsonRead.AsInteger(settings.Get(key));

    /// <summary>The array's strings; null unless the value is an array of nothing but strings.</summary>
    public static IReadOnlyList<string>? GetStrings(this ISettingsStore settings, string key)
    {
        if (settings.Get(key) is not { ValueKind: JsonValueKind.Array } array)
            return null;
        var items = JsonRead.AsItems(array).Select(item => JsonRead.AsString(item)).ToList();
        // One non-string item, such as a number or null, makes the whole read null; ["a", 1] gives
        // null rather than ["a"].
        return items.Contains(null) ? null : [.. items.OfType<string>()];
    }

    /// <summary>The array's integers; null unless the value is an array of nothing but integers.</summary>
    public static IReadOnlyList<long>? GetIntegers(this ISettingsStore settings, string key)
    {
        if (settings.Get(key) is not { ValueKind: JsonValueKind.Array } array)
            return null;
        var items = JsonRead.AsItems(array).Select(item => JsonRead.AsInteger(item)).ToList();
        // The null check above guarantees every item has a value here.
        return items.Contains(null) ? null : [.. items.Select(integer => integer!.Value)];
    }

    public static void Set(this ISettingsStore settings, string key, string value)
        => settings.Set(key, Element(value));

    public static void Set(this ISettingsStore settings, string key, bool value)
        => settings.Set(key, Element(value));

    public static void Set(this ISettingsStore settings, string key, long value)
        => settings.Set(key, Element(value));

    public static void Set(this ISettingsStore settings, string key, IEnumerable<string> values)
        => settings.Set(key, Element(values.ToList()));

    public static void Set(this ISettingsStore settings, string key, IEnumerable<long> values)
        => settings.Set(key, Element(values.Select(value => (object)value).ToList()));

    public static void Set(this ISettingsStore settings, string key, IReadOnlyDictionary<string, object> members)
        => settings.Set(key, Element(members));

    /// <summary>
    /// The element is built by writing the value as JSON text and parsing that back.
    /// </summary>
    static JsonElement Element(object value)
        => JsonRead.Parse(Encoding.UTF8.GetBytes(JsonText.Compact(value))).GetValueOrDefault();
}

/// <summary>Plain-memory settings for tests.</summary>
public sealed class InMemorySettingsStore : ISettingsStore
{
    readonly Lock gate = new();
    readonly Dictionary<string, JsonElement> values = [];

    public JsonElement? Get(string key)
    {
        using (gate.EnterScope())
            return values.TryGetValue(key, out var value) ? value : null;
    }

    public void Set(string key, JsonElement value)
    {
        // Cloning detaches the element from the caller's JsonDocument, which may be disposed
        // afterwards.
        using (gate.EnterScope())
            values[key] = value.Clone();
    }

    public void Remove(string key)
    {
        using (gate.EnterScope())
            values.Remove(key);
    }
}

public sealed class JsonFileSettingsStore : ISettingsStore
{
    readonly string path;
    readonly Dictionary<string, JsonElement> values = [];
    readonly Lock gate = new();
    // Set when the file exists but couldn't be read, so a write would replace settings never loaded.
    readonly bool unread;

    // Indented and with characters left unescaped where JSON allows, so the file stays legible.
    static readonly JsonWriterOptions FileFormat = new()
    {
        Indented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public JsonFileSettingsStore(string path)
    {
        this.path = path;
        // A missing file starts the store empty.
        if (!File.Exists(path))
            return;
        // A read error, or no object read from the file, also leaves the store empty. With no
        // object the next write replaces the file with only the keys set since; after a read error
        // the file is left as it is, and changes last only until the app quits.
        try
        {
            if (JsonRead.Object(File.ReadAllBytes(path)) is not { } root)
                return;
            // Cloned so the values outlive the document parsed from the file.
            foreach (var property in root.EnumerateObject())
                values[property.Name] = property.Value.Clone();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            unread = true;
        }
    }

    public JsonElement? Get(string key)
    {
        using (gate.EnterScope())
            return values.TryGetValue(key, out var value) ? value : null;
    }

    public void Set(string key, JsonElement value)
    {
        using (gate.EnterScope())
        {
            values[key] = value.Clone();
            // Every change rewrites the whole file, and does so under the lock so two writes
            // cannot interleave.
            Save();
        }
    }

    public void Remove(string key)
    {
        using (gate.EnterScope())
        {
            // Removing an absent key leaves the file untouched.
            if (values.Remove(key))
                Save();
        }
    }

    void Save()
    {
        if (unread)
            return;
        if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);
        // Written beside the target and then moved over it, so an interrupted write leaves the old
        // file in place.
        var partial = path + ".part";
        using (var stream = File.Create(partial))
        using (var writer = new Utf8JsonWriter(stream, FileFormat))
        {
            writer.WriteStartObject();
            // Ordinal key order keeps the file's layout the same from one save to the next,
            // whatever the dictionary's order.
            foreach (var (name, value) in values.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(name);
                value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        // The using block has already flushed and closed the part file before it replaces the
        // target.
        File.Move(partial, path, overwrite: true);
    }
}

/// <summary>Recorded-time formatting — no platform format catalog exists for elapsed time.</summary>
public static class Clock
{
    public static string Text(double interval)
    {
        // The fraction is cut off, not rounded: 59.9 shows as "0:59".
        var seconds = (long)interval;
        // Under an hour the form is "m:ss" (125 gives "2:05"); from an hour it is "h:mm:ss" (3725
        // gives "1:02:05").
        return seconds < 3600
            ? string.Create(CultureInfo.InvariantCulture, $"{seconds / 60}:{seconds % 60:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}");
    }
}
