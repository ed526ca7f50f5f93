/*
 * Checks transcription through the app's own server and through the hosted Lanvovex job service.
 * It covers transcribing each channel and merging the turns by time, submitting and polling a
 * hosted job, cancelling that job when its call is trashed, and resuming stored jobs after a
 * restart. Turns reduces segments to channel, start second and speaker, so a whole transcript
 * compares as one array of tuples.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.AI;

public sealed class TranscriptionTests : AIFixture
{
    /// <summary>
    /// Rounding StartTime to whole seconds keeps the comparisons independent of fractional timings.
    /// </summary>
    static (TranscriptChannel, double, int?)[] Turns(LibraryStore library, Recording call) =>
        [.. library.Segments(call).Select(segment => (segment.Channel, Math.Round(segment.StartTime), segment.Speaker))];

    [Fact]
    public async Task OwnServerTranscribesEachChannelMergesThemInTimeAndSummarizes()
    {
        var library = Open();
        // as the app leaves it: a summary follows each transcript
        library.AI.AutoSummarize = true;
        var call = await CallAsync(library);

        await library.TranscribeAsync(call);

        var saved = library.Recording(call.RowID)!;
        Assert.Equal((TranscriptStatus.Done, "en", "whisper-1"), (saved.TranscriptStatus, saved.TranscriptLanguage, saved.TranscriptModel));
        // Two channel requests yield three turns sorted by start: Them at 0, Me at 2, Them at 4.
        // Speaker stays null because this server names no speakers.
        Assert.Equal([(TranscriptChannel.Them, 0, null), (TranscriptChannel.Me, 2, null), (TranscriptChannel.Them, 4, null)], Turns(library, saved));
        Assert.Equal(2, Server.Count("v1/audio/transcriptions"));
        // A summary is present only because AutoSummarize was set above; TranscribeAsync alone
        // triggered it.
        Assert.Equal("A call of 3 turns.", saved.SummaryShort);
        Assert.Empty(library.Transcribing);
    }

    [Fact]
    public async Task HostedJobIsSubmittedPolledAndItsSpeakersKept()
    {
        var library = Open(AIService.Lanvovex);
        var call = await CallAsync(library);

        await library.TranscribeAsync(call);

        var saved = library.Recording(call.RowID)!;
        Assert.Equal(TranscriptStatus.Done, saved.TranscriptStatus);
        Assert.Null(saved.TranscriptJobID);
        // The reply named its speakers, so the channels were not split: two voices on the other side.
        Assert.Equal([(TranscriptChannel.Them, 0, 0), (TranscriptChannel.Me, 2, null), (TranscriptChannel.Them, 4, 1)], Turns(library, saved));
        Assert.Equal([0, 1], saved.Speakers!.Select(speaker => speaker.Number));
        // One job submitted and no direct transcription request: the hosted path never falls back
        // to the per-channel endpoint.
        Assert.Equal((1, 0), (Server.Count("v1/audio/transcriptions/jobs"), Server.Count("v1/audio/transcriptions")));
        // The job's own path is requested twice while the library waits for its result.
        Assert.Equal(2, Server.Count("v1/audio/transcriptions/jobs/job-1"));
        // Every job request is authorized with the device token, not an API key.
        Assert.All(Server.Requests.Where(seen => seen.Path.Contains("jobs")), seen => Assert.Equal("device-token", seen.Key));
    }

    [Fact]
    public async Task TrashingACallCancelsItsJobOnTheServer()
    {
        var library = Open(AIService.Lanvovex);
        var call = await CallAsync(library);
        // Hold keeps the job unfinished, so the trash lands while the library is still waiting.
        Server.Hold = true;

        var transcribing = library.TranscribeAsync(call);
        // Checks every 5 ms, for at most 10 seconds, until a TranscriptJobID is stored. Trashing
        // earlier would leave no job id to cancel.
        await Task.Run(async () => { while (library.Recording(call.RowID)?.TranscriptJobID is null) await Task.Delay(5); })
            .WaitAsync(TimeSpan.FromSeconds(10));
        await library.TrashAsync(library.Recording(call.RowID)!);
        // Awaiting after the trash shows the transcription ends once its call is gone.
        await transcribing;

        Assert.Contains(Server.Requests, seen => seen is { Method: "DELETE", Path: "v1/audio/transcriptions/jobs/job-1" });
        Assert.Null(library.Recording(call.RowID));
        Assert.False(File.Exists(PathOf("call.ogg")));
        Assert.Empty(library.Transcribing);
    }

    [Fact]
    public async Task PendingJobsAreResumedAndOthersMarkedInterrupted()
    {
        var library = Open(AIService.Lanvovex);
        var call = await CallAsync(library, "call.ogg");
        var other = await CallAsync(library, "other.ogg");
        // Both were waiting when the app was closed; only the first had been handed to the service.
        Database.SetTranscriptJob(Server.Submit(PathOf("call.ogg")), DateTimeOffset.UtcNow, call.RowID);
        Database.SetTranscriptStatus(TranscriptStatus.Pending, other.RowID);

        // A second library on the same database gives the restarted app's view.
        var reopened = Open(AIService.Lanvovex);
        await reopened.ResumeTranscriptions();

        Assert.Equal(TranscriptStatus.Done, library.Recording(call.RowID)!.TranscriptStatus);
        Assert.Equal(3, library.Segments(call).Count);
        // No new submission: the stored job is polled by its id rather than sent again.
        Assert.Equal(0, Server.Count("v1/audio/transcriptions/jobs"));
        // A Pending call with no job id has nothing to resume, so it is failed and given the
        // Interrupted error under its row id.
        Assert.Equal(TranscriptStatus.Failed, library.Recording(other.RowID)!.TranscriptStatus);
        Assert.Equal(LibraryStore.Interrupted, reopened.TranscriptionErrors[other.RowID]);
    }
}
