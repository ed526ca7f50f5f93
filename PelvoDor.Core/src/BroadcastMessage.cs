namespace PelvoDor.Core;

// One broadcast message: a dated notice with its title, summary and HTML body
public sealed record BroadcastMessage(
    long Id,
    string Title,
    string Summary,
    string Html,
    DateTimeOffset PublishedAt,
    DateTimeOffset UpdatedAt);
