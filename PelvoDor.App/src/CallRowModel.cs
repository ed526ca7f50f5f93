using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// One call in the list: its heading, when and how long, and one line about it in a tone
/// (Normal, Quiet or Error). A search row carries its snippet, matches marked with «».
/// </summary>
public sealed class CallRowModel : ListRow
{
    private bool isSelected;

    public CallRowModel(Recording recording, string meta, string line, string tone, string? snippet)
    {
        Recording = recording;
        Meta = meta;
        Line = line;
        Tone = tone;
        Snippet = snippet;
    }

    public Recording Recording { get; }
    public long? Id => Recording.Id;
    public string Title => Recording.Heading;
    public string Meta { get; }
    public string Line { get; }
    public string Tone { get; }
    public string? Snippet { get; }

    public bool IsSelected
    {
        get => isSelected;
        set => Set(ref isSelected, value, nameof(IsSelected));
    }
}
