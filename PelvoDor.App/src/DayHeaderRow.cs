namespace PelvoDor.App;

/// <summary>The day above its calls in the All list.</summary>
public sealed class DayHeaderRow : ListRow
{
    public DayHeaderRow(string title) => Title = title;

    public string Title { get; }
}
