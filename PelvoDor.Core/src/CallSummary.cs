/*
 * Immutable record for a call's headline, summary and optional topic, plus lists of decisions,
 * action items, tags and agreements and a speaker-name map, all of which start empty rather than
 * null.
 */
namespace PelvoDor.Core;

public sealed record CallSummary(string Headline, string Summary)
{
    public string? Topic { get; init; }

    public ValueList<Decision> Decisions { get; init; } = ValueList.Create<Decision>();
    public ValueList<ActionItem> Actions { get; init; } = ValueList.Create<ActionItem>();
    public ValueList<string> Tags { get; init; } = ValueList.Create<string>();
    public ValueList<Agreement> Agreements { get; init; } = ValueList.Create<Agreement>();

    public IReadOnlyDictionary<string, string> SpeakerNames { get; init; } = new Dictionary<string, string>();
}
