/*
 * Checks the free trial: reading the offer, starting it with three calls that survive a restart,
 * agreeing again when terms change, passing on each refusal, and how a library holds back a call
 * while the trial question is open or after the trial has ended.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Account;

public sealed class TrialTests : AccountFixture
{
    [Fact]
    public async Task TheOfferIsReadAndStartingGivesThreeCallsThatOutliveARestart()
    {
        Fake.OffersTrial = true;
        var account = NewAccount();
        await account.CheckTrialAsync();
        Assert.True(account.OffersTrial);

        Assert.IsType<TrialStart.Started>(await account.StartTrialAsync());
        Assert.True(account.TrialIsRunning);
        Assert.Equal(3, account.TrialCallsLeft);
        // The trial token alone is enough to read the model list.
        Assert.Equal("whisper-fake", account.Model("transcription", "none"));

        var restarted = NewAccount();
        await restarted.CheckTrialAsync();
        // A restarted account on the same stores keeps the device token and reads three calls left
        // from the server.
        Assert.Equal(3, restarted.TrialCallsLeft);
        Assert.NotNull(restarted.DeviceToken);
    }

    [Fact]
    public async Task NewTermsAreAgreedToOnceMore()
    {
        (Fake.OffersTrial, Fake.NextTerms) = (true, "2");
        Assert.IsType<TrialStart.Started>(await NewAccount().StartTrialAsync());
        // The first start sends terms "1" after the config read moved them to "2" and gets 409;
        // the retry with "2" gets 201.
        Assert.Equal([409, 201], Fake.Requests.Where(seen => seen.Path == "v1/trial").Select(seen => seen.Status));
    }

    // Each refusal is passed on and leaves the device without a token; only a busy server keeps the offer,
    // and only a device that had the free calls sees them ended.
    [Theory]
    [InlineData("trial_unavailable")]
    [InlineData("trial_used")]
    [InlineData("has_account")]
    [InlineData("too_many_requests")]
    public async Task TheServersRefusalsArePassedOn(string code)
    {
        (Fake.OffersTrial, Fake.Busy) = (code != "trial_unavailable", code == "too_many_requests");
        // A trial started here, or a sign-in, marks this device on the server; the account below
        // uses fresh stores, so it holds no local token.
        if (code == "trial_used") await NewAccount().StartTrialAsync();
        if (code == "has_account") await SignedInAsync("ada@example.com");
        var account = NewAccount(reinstalled: code is "trial_used" or "has_account");
        await account.CheckTrialAsync();

        Assert.Equal(new TrialStart.Refused("Refused: " + code), await account.StartTrialAsync());
        // Only a busy server leaves the offer open for a later try.
        Assert.Equal(code == "too_many_requests", account.OffersTrial);
        Assert.Equal(code == "trial_used", account.TrialHasEnded);
        // No refusal leaves a device token behind.
        Assert.Null(account.DeviceToken);
    }

    [Fact]
    public async Task NoCallIsSentWhileTheFreeCallQuestionIsOpen()
    {
        Fake.OffersTrial = true;
        var account = NewAccount();
        await account.CheckTrialAsync();
        var library = Library(account);
        var call = library.Recordings[0];

        await library.TranscribeAsync(call);
        // The prompt asks about the free calls, with false meaning the trial has not ended;
        // nothing was sent.
        Assert.Equal(new TrialPrompt(call.Id, false), library.TrialPrompt);
        Assert.Equal(0, Fake.Count("v1/audio/transcriptions/jobs"));
    }

    [Fact]
    public async Task TrialEndedFromTranscriptionEndsTheCallsAndStopsTheNext()
    {
        Fake.OffersTrial = true;
        var account = NewAccount();
        await account.StartTrialAsync();
        var library = Library(account);
        var call = library.Recordings[0];
        // The trial started before this, so the server now refuses its job with 402 trial_ended.
        Fake.EndTrials();

        await library.TranscribeAsync(call);
        Assert.True(account.TrialHasEnded);
        Assert.Equal(new TrialPrompt(call.Id, true), library.TrialPrompt);
        Assert.Empty(library.TranscriptionErrors);
        // The call is left untranscribed with no error recorded; the prompt, now marked ended,
        // takes the error's place.
        Assert.Equal(TranscriptStatus.None, library.Recordings[0].TranscriptStatus);

        library.TrialPrompt = null;
        await library.TranscribeAsync(library.Recordings[0]);
        // A count of 1 covers both attempts: only the first reached the server, and the second
        // stopped locally.
        Assert.Equal(1, Fake.Count("v1/audio/transcriptions/jobs"));
        Assert.NotNull(library.TrialPrompt);
        // The ended state is read back by a new account on the same stores.
        Assert.True(NewAccount().TrialHasEnded);
    }
}
