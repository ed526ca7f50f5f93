using System.Text.Json;

namespace PelvoDor.Core;

/// <summary>
/// Lists of appointments as the database stores them: one JSON text per recording
/// and column.
///
/// Reading is on the JSON rather than on raw strings, so Unicode escapes,
/// pretty-printing and objects with keys in another order read the same. A stored
/// text that is not a list, or an item without a field Core requires, is unreadable
/// rather than read as no items.
/// </summary>
static class DatabaseJson
{
    public static string Strings(IEnumerable<string> values)
    {
        return JsonText.Compact(values);
    }

    public static string Decisions(IEnumerable<Decision> decisions)
    {
        // WithoutNulls leaves absent fields out of the text rather than writing null, and the
        // readers treat a missing and a null optional field alike. Owners are written as their raw
        // value, which OptionalOwner reads back.
        return JsonText.Compact(decisions.Select(decision => JsonText.WithoutNulls(
            ("text", decision.Text),
            ("comment", decision.Comment),
            ("proposedBy", decision.ProposedBy?.RawValue()),
            ("agreedBy", decision.AgreedBy?.RawValue()),
            ("topic", decision.Topic),
            ("atSeconds", decision.AtSeconds))));
    }

    /// <summary>
    /// These keys are the ones ReadActions looks up. Renaming one on either side makes every stored
    /// list unreadable.
    /// </summary>
    public static string Actions(IEnumerable<ActionItem> actions)
    {
        return JsonText.Compact(actions.Select(action => JsonText.WithoutNulls(
            ("text", action.Text),
            ("owner", action.Owner?.RawValue()),
            ("due", action.Due),
            ("dueDate", action.DueDate),
            ("topic", action.Topic),
            ("atSeconds", action.AtSeconds),
            ("done", action.Done))));
    }

    public static string Speakers(IEnumerable<Speaker> speakers)
    {
        return JsonText.Compact(speakers.Select(speaker => JsonText.WithoutNulls(
            ("number", speaker.Number),
            ("name", speaker.Name),
            ("namedByYou", speaker.NamedByYou))));
    }

    /// <summary>
    /// An item that is not a text makes the whole list unreadable rather than being skipped.
    /// </summary>
    public static ValueList<string> ReadStrings(string json)
        => ValueList.ToValueList(Items(json).Select(item => JsonRead.AsString(item) ?? throw Unreadable("a text")));

    /// <summary>
    /// The arguments follow the Decision constructor's order. Only text is required; the other
    /// fields are absent when missing.
    /// </summary>
    public static ValueList<Decision> ReadDecisions(string json) => ValueList.ToValueList(Items(json).Select(item => new Decision(
        Required(JsonRead.Str(item, "text"), "text"),
        OptionalText(item, "comment"),
        OptionalOwner(item, "proposedBy"),
        OptionalOwner(item, "agreedBy"),
        OptionalText(item, "topic"),
        JsonRead.Num(item, "atSeconds"))));

    /// <summary>
    /// A missing done flag makes the list unreadable; it is never read as not done.
    /// </summary>
    public static ValueList<ActionItem> ReadActions(string json) => ValueList.ToValueList(Items(json).Select(item => new ActionItem(
        Required(JsonRead.Str(item, "text"), "text"),
        OptionalOwner(item, "owner"),
        OptionalText(item, "due"),
        OptionalText(item, "dueDate"),
        OptionalText(item, "topic"),
        JsonRead.Num(item, "atSeconds"),
        Required<bool>(JsonRead.Flag(item, "done"), "done"))));

    /// <summary>
    /// A speaker without a number cannot be read.
    /// </summary>
    public static ValueList<Speaker> ReadSpeakers(string json) => ValueList.ToValueList(Items(json).Select(item => new Speaker(
        (int)Required<long>(JsonRead.Int(item, "number"), "number"),
        OptionalText(item, "name"),
        Required<bool>(JsonRead.Flag(item, "namedByYou"), "namedByYou"))));

    /// <summary>The elements of one of the lists; a stored text that is not a list is unreadable.</summary>
    private static IReadOnlyList<JsonElement> Items(string json)
    {
        // An empty array reads as no items. A root that is not an array makes the list unreadable.
        JsonElement root = JsonRead.Parse(System.Text.Encoding.UTF8.GetBytes(json)) is { ValueKind: JsonValueKind.Array } list
            ? list : throw Unreadable("a list");
        return JsonRead.AsItems(root);
    }

    /// <summary>An optional text field: absent where missing or null, unreadable where it is not a text.</summary>
    private static string? OptionalText(JsonElement item, string key)
        => JsonRead.Member(item, key) is { } value && value.ValueKind != JsonValueKind.Null
            ? JsonRead.AsString(value) ?? throw Unreadable(key) : null;

    /// <summary>
    /// An owner text that FromRawValue does not know is unreadable, while a missing or null one is
    /// absent.
    /// </summary>
    private static Owner? OptionalOwner(JsonElement item, string key)
        => OptionalText(item, key) is { } text
            ? OwnerExtensions.FromRawValue(text) ?? throw Unreadable(key) : null;

    /// <summary>A field the item must carry by Core's rules, never a value defaulted in its place.</summary>
    private static T Required<T>(T? value, string key) where T : struct
        => value ?? throw Unreadable(key);

    /// <summary>
    /// This is a separate overload because the struct-constrained one cannot take a string.
    /// </summary>
    private static string Required(string? value, string key) => value ?? throw Unreadable(key);

    /// <summary>
    /// Every refusal is a JsonException, the same type System.Text.Json uses for its own parse
    /// errors.
    /// </summary>
    private static JsonException Unreadable(string what) => new("A stored list has no readable " + what + ".");
}
