/*
 * Checks that summarizing a transcribed call stores its short and long text, topic, model,
 * decisions, actions, tags, speakers and one suggested agreement, that a second summary keeps what
 * the user changed, and that refused request parameters lead to plainer retries. Each test opens a
 * library through the fixture, records a call, gives it a transcript and reads the stored
 * recording back by its row id.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.AI;

public sealed class SummaryTests : AIFixture
{
    [Fact]
    public async Task ChatCompletionsSummaryIsSavedWithItsParts()
    {
        var library = Open();
        // The expected texts count three turns and quote the first one, so they depend on the
        // transcript this call is given here.
        var call = Transcribed(library, await CallAsync(library));

        await library.SummarizeAsync(call);

        // Reading back by RowID checks what was stored, not the call object handed to
        // SummarizeAsync.
        var saved = library.Recording(call.RowID)!;
        Assert.Equal(("A call of 3 turns.", "It opened with: Hi, Anna here.", "Project check-in", "qwen"),
            (saved.SummaryShort, saved.SummaryLong, saved.SummaryTopic, saved.SummaryModel));
        Assert.Equal("Keep the weekly call", Assert.Single(saved.SummaryDecisions!).Text);
        Assert.Equal("Send notes on 3 turns", Assert.Single(saved.SummaryActions!).Text);
        Assert.Equal(["Work"], saved.Tags!);
        Assert.Equal(["Anna", "Boris"], saved.Speakers!.Select(speaker => speaker.Name));
        var agreement = Assert.Single(library.Agreements(saved));
        Assert.Equal(("Follow-up call", AgreementStatus.Suggested, "10:00"), (agreement.Title, agreement.Status, agreement.Time));
        // Both collections being empty shows the run ended with no in-progress entry and no error
        // left behind.
        Assert.Empty(library.Summarizing);
        Assert.Empty(library.SummaryErrors);
    }

    [Fact]
    public async Task SummarizingAgainKeepsWhatTheUserDid()
    {
        var library = Open();
        var call = Transcribed(library, await CallAsync(library));
        await library.SummarizeAsync(call);
        // The user marks the first action done, renames speaker 1 and adds the first agreement to
        // a Google calendar, all before the second summary runs.
        library.SetAction(0, true, call);
        library.SetSpeakerName("Bea", 1, call);
        library.AddToCalendar(library.Agreements(call)[0], library.Recording(call.RowID)!, CalendarDestination.Google);

        await library.SummarizeAsync(call);

        var saved = library.Recording(call.RowID)!;
        // Each of the three user changes must survive the second run rather than be replaced by
        // fresh summary data.
        Assert.True(saved.SummaryActions![0].Done);
        Assert.Equal(["Anna", "Bea"], saved.Speakers!.Select(speaker => speaker.Name));
        Assert.Equal(AgreementStatus.Added, Assert.Single(library.Agreements(saved)).Status);
        // Exactly one link means the calendar was opened once, by the user's step, and summarizing
        // again opened none.
        Assert.StartsWith("https://calendar.google.com/", Assert.Single(Device.Links));
    }

    // A server that refuses a parameter of the first forms gets the plainer ones in turn.
    [Theory]
    [InlineData(null, "temperature", "v1/chat/completions", 3)]
    [InlineData("anthropic", "output_config", "v1/messages", 2)]
    public async Task RefusedParametersFallBackToPlainerRequests(string? preset, string refused, string path, int attempts)
    {
        var library = Open();
        // With a preset the Chat server and a key are set, so requests go to v1/messages; without
        // one the default settings send chat completions.
        if (preset is not null) library.AI.Summary = library.AI.Summary with { Preset = preset, Server = AIServer.Chat, ApiKey = "sk-ant" };
        var call = Transcribed(library, await CallAsync(library));
        // The test server refuses any request that carries this parameter.
        Server.Refused = refused;

        await library.SummarizeAsync(call);

        Assert.Equal("A call of 3 turns.", library.Recording(call.RowID)!.SummaryShort);
        // Three requests for chat completions and two for messages: each refusal costs one more
        // request until a form without the parameter succeeds.
        Assert.Equal(attempts, Server.Count(path));
        // Each Anthropic request carries the key and a limit on the answer's length.
        if (preset is not null)
            Assert.All(Server.Requests.Where(seen => seen.Path == path), request => Assert.Equal(("sk-ant", 16000), (request.Key, request.Body.GetProperty("max_tokens").GetInt32())));
    }
}
