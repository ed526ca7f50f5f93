namespace PelvoDor.Core;

/// <summary>
/// A thing someone has agreed to do.
/// </summary>
public sealed record ActionItem(
    string Text,
    Owner? Owner = null,
    string? Due = null,
    string? DueDate = null,
    string? Topic = null,
    double? AtSeconds = null,
    bool Done = false
)
{
    /// <summary>Who, and by when.</summary>
    public string Details => string.Join(", ", new[] { Owner?.Label(), Due }.Where(part => part != null));

    /// <summary>How a task list shows it.</summary>
    public string Markdown => "- [" + (Done ? "x" : " ") + "] " + Text + (Details.Length == 0 ? "" : " (" + Details + ")");

    /// <summary>The same task, as JSON-able values.</summary>
    public IReadOnlyDictionary<string, object> JsonObject => JsonText.WithoutNulls(
        ("text", Text),
        ("owner", Owner?.RawValue()),
        ("due", Due),
        ("due_date", DueDate),
        ("topic", Topic),
        ("at", AtSeconds),
        ("done", Done)
    );

    /// <summary>The notes for a native reminder or task made from this item.</summary>
    public string Notes(Recording recording) => string.Join(
        "\n",
        new[] { recording.Origin }
            .Concat(Due == null ? Array.Empty<string>() : new[] { L.T("Due {0}.", Due) })
    );
}
