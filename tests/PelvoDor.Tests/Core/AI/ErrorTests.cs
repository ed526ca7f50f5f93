using System.Net;
using System.Net.Sockets;
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.AI;

public sealed class ErrorTests : AIFixture
{
    public enum Fault { Unreachable, WrongKey, Garbled }

    // The library on a server that fails in the given way; a garbled one from the given request on.
    LibraryStore Failing(Fault fault, int garbledFrom = 1)
    {
        if (fault == Fault.Unreachable)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v1";
            listener.Stop();
            var library = Open(http: Disposed(new AppHttp()));
            library.AI.Transcription = library.AI.Transcription with { Server = closed };
            library.AI.Summary = library.AI.Summary with { Server = closed };
            return library;
        }
        if (fault == Fault.WrongKey) Server.Key = "the-right-key";
        else Server.GarbledFrom = garbledFrom;
        return Open();
    }

    // The words shown for each fault. An unreachable server is shown in the system's own words, which differ
    // from one system to another: only that an error is shown is checked.
    static string Expected(Fault fault, string garbled) => fault switch
    {
        Fault.Unreachable => "",
        Fault.WrongKey => "Incorrect API key provided.",
        _ => garbled,
    };

    [Theory]
    [InlineData(Fault.Unreachable)]
    [InlineData(Fault.WrongKey)]
    [InlineData(Fault.Garbled)]
    public async Task FailedTranscriptionShowsItsErrorAndSavesNothing(Fault fault)
    {
        // Garbled, the first channel is transcribed and the second is not.
        var library = Failing(fault, garbledFrom: 2);
        var call = await CallAsync(library);

        await library.TranscribeAsync(call);

        Assert.Equal(TranscriptStatus.Failed, library.Recording(call.RowID)!.TranscriptStatus);
        Assert.Empty(library.Segments(call));
        Assert.StartsWith(Expected(fault, TranscriptionError.UnreadableResponse().Message), library.TranscriptionErrors[call.RowID]);
        Assert.Empty(library.Transcribing);
    }

    [Theory]
    [InlineData(Fault.Unreachable)]
    [InlineData(Fault.WrongKey)]
    [InlineData(Fault.Garbled)]
    public async Task FailedSummaryShowsItsErrorAndSavesNothing(Fault fault)
    {
        var library = Failing(fault);
        var call = Transcribed(library, await CallAsync(library));

        await library.SummarizeAsync(call);

        Assert.Null(library.Recording(call.RowID)!.SummaryShort);
        Assert.Empty(library.Agreements(call));
        Assert.StartsWith(Expected(fault, SummaryError.EmptyAnswer().Message), library.SummaryErrors[call.RowID]);
        Assert.Empty(library.Summarizing);
    }

    [Fact]
    public async Task AIOffRefusesWithItsMessage()
    {
        var library = Open(AIService.Off);
        var call = Transcribed(library, await CallAsync(library));

        await library.TranscribeAsync(call);
        await library.SummarizeAsync(call);

        const string off = "Transcription is off. Choose a service in Settings › Transcription & AI.";
        Assert.Equal((off, off), (library.TranscriptionErrors[call.RowID], library.SummaryErrors[call.RowID]));
        Assert.Empty(Server.Requests);
    }
}
