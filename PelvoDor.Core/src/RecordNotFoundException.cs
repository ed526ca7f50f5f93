namespace PelvoDor.Core;

/// <summary>A row that was to be updated is not in the database.</summary>
public sealed class RecordNotFoundException(string table, long? id)
    : Exception($"No {table} row with id {id?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "(none)"}.")
{
    public string Table { get; } = table;
    public long? Id { get; } = id;
}
