/*
 * Keeps the in-memory view of the recordings library and runs the transcription and summary work
 * for each recording. Rows come from the database, and its RecordingsChanged event reloads the
 * cached list. Per-row work state, error texts, revision counters, the trial prompt and the
 * connection statuses live in fields guarded by one lock. They are read through Locked and written
 * through Change or Prompt, which raise Changed after the lock is released. A new call is
 * registered, finished and then may be transcribed. Lanvovex jobs are submitted and polled, other
 * providers are called directly, and a finished transcript can start a summary.
 */
namespace PelvoDor.Core;

public sealed partial class LibraryStore : IDisposable
{
    readonly AppDatabase database;
    readonly AppHttp http;
    readonly AppVersion appVersion;
    readonly AppLanguageSettings language;
    readonly ISettingsStore settings;
    readonly IRecordingAudio audio;
    readonly IFileTrash trash;
    readonly CalendarWriter calendarWriter;
    readonly IAppLog log;
    readonly TimeProvider time;
    /// <summary>
    /// Snapshot of every row from the last successful load. ReloadRecordings replaces it as a whole
    /// and never changes it in place, so Recordings can return it without copying.
    /// </summary>
    IReadOnlyList<Recording> recordings = [];
    /// <summary>
    /// Row IDs with a transcription running in this session. An ID enters through StartJob and
    /// leaves in FinishTranscription or TrashAsync.
    /// </summary>
    readonly HashSet<long> transcribing = [];
    /// <summary>
    /// Maps row ID to file name for calls still being recorded. TranscribeAsync and StartJob refuse
    /// these rows, and SyncFolderAsync counts their files as present.
    /// </summary>
    readonly Dictionary<long, string> processing = [];
    /// <summary>
    /// One cancellation source per running transcription. Dispose and TrashAsync cancel them, and
    /// StartJob cancels an earlier source when it replaces a job.
    /// </summary>
    readonly Dictionary<long, CancellationTokenSource> transcriptionJobs = [];
    /// <summary>
    /// Error text per row, shown until a later attempt clears or replaces it.
    /// </summary>
    readonly Dictionary<long, string> transcriptionErrors = new();
    readonly Dictionary<long, string> agreementErrors = new();
    readonly HashSet<long> summarizing = [];
    readonly Dictionary<long, string> summaryErrors = new();
    /// <summary>
    /// Counters that only ever increase. transcriptRevision goes up after each finished
    /// transcription and agreementRevision after each dismissal, so observers can tell the data
    /// changed even when the row list did not.
    /// </summary>
    int transcriptRevision, agreementRevision;
    /// <summary>
    /// Guards every mutable field. Handlers of Changed and TranscribedWithAccount are invoked after
    /// it is released.
    /// </summary>
    readonly Lock gate = new();
    string? connectionStatus, summaryConnectionStatus;
    TrialPrompt? trialPrompt;
    long? lastTranscribedWithAccount;

    /// <summary>
    /// Stored as a row's error when a pending transcription cannot be resumed after a restart.
    /// </summary>
    public static string Interrupted => L.T("Transcription was interrupted. Try again.");
    /// <summary>
    /// Used when the poll schedule runs out before the server job finishes.
    /// </summary>
    public static string TookTooLong => L.T("Transcription did not finish within 2 hours. Try again.");
    static string SignInNeeded => L.T("Sign in to Lanvovex in Settings › Transcription & AI, or choose Local & Cloud API.");
    static string AIIsOff => L.T("Transcription is off. Choose a service in Settings › Transcription & AI.");

    public string Folder { get; }
    public AISettings AI { get; }
    public LanvovexAccount Account { get; }
    public event Action? Changed;
    public event Action<long>? TranscribedWithAccount;

    /// <summary>
    /// Returned without copying because the list is only ever replaced whole.
    /// </summary>
    public IReadOnlyList<Recording> Recordings =>
        Locked(() => recordings);

    /// <summary>
    /// This property and the similar ones below return a copy taken under the lock, so callers can
    /// enumerate it while background tasks keep changing the originals.
    /// </summary>
    public IReadOnlySet<long> Transcribing =>
        Locked(() => new HashSet<long>(transcribing));
    public IReadOnlyDictionary<long, string> Processing =>
        Locked(() => new Dictionary<long, string>(processing));
    public IReadOnlyDictionary<long, string> TranscriptionErrors =>
        Locked(() => new Dictionary<long, string>(transcriptionErrors));
    public IReadOnlySet<long> Summarizing =>
        Locked(() => new HashSet<long>(summarizing));
    public IReadOnlyDictionary<long, string> SummaryErrors =>
        Locked(() => new Dictionary<long, string>(summaryErrors));
    public IReadOnlyDictionary<long, string> AgreementErrors =>
        Locked(() => new Dictionary<long, string>(agreementErrors));
    public int TranscriptRevision => Locked(() => transcriptRevision);
    public int AgreementRevision => Locked(() => agreementRevision);
    public string? ConnectionStatus => Locked(() => connectionStatus);
    public string? SummaryConnectionStatus => Locked(() => summaryConnectionStatus);
    /// <summary>
    /// Computed from the current snapshot on every read.
    /// </summary>
    public IReadOnlyList<string> AllTags => LibraryQueries.AllTags(Recordings);
    /// <summary>
    /// The setter goes through Prompt, which raises Changed only when the new value differs from
    /// the current one.
    /// </summary>
    public TrialPrompt? TrialPrompt { get => Locked(() => trialPrompt); set => Prompt(_ => value); }
    public long? LastTranscribedWithAccount => Locked(() => lastTranscribedWithAccount);
    /// <summary>
    /// Counts loaded rows that lack a transcript and are not being transcribed now. Example: five
    /// rows lack a transcript and two of them are in transcribing, so the result is 3.
    /// </summary>
    public int CallsWaitingForTranscript => Locked(() => recordings.Count(recording =>
        recording.LacksTranscript && !transcribing.Contains(recording.RowID)));

    /// <summary>
    /// Recomputed on every read from the chosen service, the account state and the waiting count. A
    /// null status makes OffersFreeTranscript false.
    /// </summary>
    public TrialStatus? TrialStatus => PelvoDor.Core.TrialStatus.For(AI.Service,
        Account.IsSignedIn, Account.Trial, Account.OffersTrial, CallsWaitingForTranscript);

    public bool OffersFreeTranscript => TrialStatus?.OpensPrompt == true;

    /// <summary>
    /// Any provider other than Lanvovex transcribes new calls on its own. With Lanvovex the account
    /// decides.
    /// </summary>
    public bool TranscribesNewCallsByItself =>
        AI.Transcription.Provider != AIProvider.Lanvovex || Account.TranscribesNewCallsByItself;

    /// <summary>
    /// True when Lanvovex transcription still needs the user to answer about free calls.
    /// </summary>
    bool FreeCallsNeedAnAnswer =>
        AI.Transcription.Provider == AIProvider.Lanvovex &&
        (Account.TrialHasEnded || Account.OffersTrial);

    public LibraryStore(string folder, AppDatabase database, AISettings ai, LanvovexAccount account,
        AppLanguageSettings language, ISettingsStore settings, AppHttp http, AppVersion appVersion,
        IRecordingAudio audio, IFileTrash trash, ILinkOpener links, IAppLog? log = null,
        TimeProvider? time = null)
    {
        Folder = folder;
        AI = ai;
        Account = account;
        this.database = database;
        this.language = language;
        this.settings = settings;
        this.http = http;
        this.appVersion = appVersion;
        this.audio = audio;
        this.trash = trash;
        // With no log given, NoLog.Instance is used, and with no clock the system clock. The poll
        // delays and the elapsed-time figures follow whichever TimeProvider is given.
        this.log = log ?? NoLog.Instance;
        this.time = time ?? TimeProvider.System;
        calendarWriter = new CalendarWriter(links);

        // The subscription is made before the first load, so a change that lands between the two
        // still triggers a reload. Dispose removes the subscription.
        database.RecordingsChanged += ReloadRecordings;
        ReloadRecordings();
    }

    public void UseLanvovex()
    {
        // Writes the service only when it differs from the current one.
        if (AI.Service != AIService.Lanvovex) AI.Service = AIService.Lanvovex;
    }

    /// <summary>
    /// Handles two cases. When the trial end is due, a prompt already shown is kept, or a new one
    /// naming no recording is shown, and the offer check is skipped. Otherwise, when the offer is
    /// due, the saved file's row is attached to the prompt, but only if that row still lacks a
    /// transcript and is not being transcribed.
    /// </summary>
    public void PromptForFreeCalls(bool isRecording, bool isOnboarding, string? savedFile = null)
    {
        if (TrialOffer.EndIsDue(Account.TrialHasEnded, isRecording, isOnboarding, settings))
        {
            Prompt(shown => shown ?? new TrialPrompt(null, true)); return;
        }
        if (!TrialOffer.IsDue(Account.OffersTrial, CallsWaitingForTranscript, isRecording, isOnboarding, settings))
            return;

        // Looked up by bare file name, because rows store names relative to Folder.
        var saved = savedFile is null ? null : Recording(Path.GetFileName(savedFile));
        long? waiting = saved is {LacksTranscript: true} && !Locked(() => transcribing.Contains(saved.RowID))
            ? saved.Id : null;
        // Example: with no prompt shown, a new prompt for waiting is created, and waiting may be
        // null. With an automatic prompt shown and waiting equal to 42, the same prompt now points
        // at 42. Any other prompt, or a null waiting, leaves the shown prompt unchanged.
        Prompt(shown => shown switch {
            null => new TrialPrompt(waiting, true), {IsAutomatic: true} when waiting is not null => shown with {RecordingID = waiting},
            _ => shown
        });
    }

    /// <summary>
    /// Computes the next prompt from the current one under the lock. Changed is raised only when
    /// the value changed, and only after the lock has been released.
    /// </summary>
    void Prompt(Func<TrialPrompt?, TrialPrompt?> next)
    {
        bool changed;
        using (gate.EnterScope())
        {
            var updated = next(trialPrompt);
            changed = updated != trialPrompt;
            trialPrompt = updated;
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Cancels the running transcription jobs. Their tasks then return on cancellation without
    /// writing a result or a Failed status.
    /// </summary>
    public void Dispose()
    {
        database.RecordingsChanged -= ReloadRecordings;
        using (gate.EnterScope())
        {
            foreach (var job in transcriptionJobs.Values) job.Cancel();
            transcriptionJobs.Clear();
        }
    }

    /// <summary>
    /// The folder sync and the resumption of jobs run concurrently. The sync itself runs on a
    /// worker thread.
    /// </summary>
    public Task StartAsync() =>
        Task.WhenAll([SyncFolderAsync(), ResumeTranscriptions()]);

    public void AddTag(string tag, Recording recording)
    {
        // TagsAdding returns null when the tag should not be added, and then nothing is written.
        if (LibraryQueries.TagsAdding(tag, recording, AllTags) is {} tags) SetTags(tags, recording);
    }

    public void RemoveTag(string tag, Recording recording)
    {
        // Drops every copy of the tag. The list is written even when the tag was not there.
        SetTags(new List<string>(recording.Tags.Where(existing => existing != tag)), recording);
    }

    void SetTags(IReadOnlyList<string> tags, Recording recording)
    {
        // A recording that has no Id is ignored. A database error is logged and not thrown.
        if (recording.Id is not {} id) return;
        try { database.SetTags(tags, id); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        { log.Write($"could not tag {recording.FileName}: {error.Message}"); }
    }

    /// <summary>
    /// Run at start for the rows the database lists as pending. If that list cannot be read,
    /// nothing is resumed and no row is marked.
    /// </summary>
    public Task ResumeTranscriptions()
    {
        IReadOnlyList<Recording> waiting;
        try { waiting = database.PendingTranscriptions(); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        {
            return Task.CompletedTask;
        }
        List<Task> resuming = [];
        foreach (var recording in waiting)
        {
            if (recording.Id is not {} id) continue;
            // Only jobs that were submitted to Lanvovex can be picked up again. Any other pending
            // row is marked Failed with Interrupted. The ContainsKey check leaves alone a call
            // that this session is already transcribing.
            if (recording.TranscriptJobID is {} server && TranscriptionSettings() is {Provider: AIProvider.Lanvovex} resolved)
            {
                // StartJob with replacing set always starts. It cancels a job already held for
                // this row and keeps the row's current error.
                if (StartJob(id, replacing: true) is not {} token) continue;
                // The stored poll count is passed, so the delay schedule continues where it
                // stopped. summarizeAfter is null, so AI.AutoSummarize decides whether a summary
                // follows.
                resuming.Add(PollJobAsync(server, recording, Client(resolved),
                    recording.TranscriptJobPolls, null, token));
            }
            else if (!Locked(() => transcriptionJobs.ContainsKey(id)))
            {
                TryDatabase(() => database.SetTranscriptStatus(TranscriptStatus.Failed, id));
                Change(() => transcriptionErrors[id] = Interrupted);
            }
        }
        return Task.WhenAll(resuming);
    }

    public string PathOf(Recording recording) => Path.Combine(Folder, recording.FileName);

    // A call is put in the library as soon as its file has been created, and the details are
    // completed when it is done. Returns the row to update, or null when the call could not be
    // indexed at all.
    public long? RegisterProcessing(string file, DateTimeOffset startedAt, double duration,
        CallSource? call, string? notes = null)
    {
        // The row starts with size 0. FinishProcessing writes the real size and duration once the
        // file is complete. AutoStarted is true only when a call source was passed.
        var recording = new Recording
        {
            FileName = Path.GetFileName(file), StartedAt = startedAt, Duration = duration,
            SourceLabel = call?.Label, SourceBundleID = call?.BundleID, AutoStarted = call is not null,
            Format = "ogg", SizeBytes = 0, Notes = notes, TranscriptStatus = TranscriptStatus.None,
            FileMissing = false
        };
        try
        {
            // A save that gives back no Id is treated as a failure and returns null.
            if (database.SaveRecording(recording).Id is not {} id) return null;
            // The row is marked as processing so that transcription leaves it alone and folder
            // sync does not count its file as missing. It stays marked until FinishProcessing or
            // AbandonProcessing.
            Change(() => processing[id] = Path.GetFileName(file));
            return id;
        }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        {
            log.Write($"could not index {Path.GetFileName(file)}: {error.Message}");
            return null;
        }
    }

    public Task FinishProcessing(long id, string file, double duration)
    {
        // Cleared first, so the TranscribeAsync call below is not refused by its processing check.
        Change(() => processing.Remove(id));
        try
        {
            // If the row was deleted while the call was being recorded, for example by TrashAsync,
            // the finished file is trashed instead of being left unindexed.
            if (database.Recording(id) is null)
            {
                TryTrash(file);
                return Task.CompletedTask;
            }
            database.SetFile(RecordingFiles.Size(file), duration, id);
            // Auto-transcription needs all of these: AutoTranscribe on, a service chosen, new
            // calls transcribing by themselves, and settings that can be resolved. The row is read
            // again so the recording passed on carries the size just written.
            if (AI.AutoTranscribe && AI.Service != AIService.Off && TranscribesNewCallsByItself &&
                TranscriptionSettings() is not null && database.Recording(id) is {} saved)
                return TranscribeAsync(saved);
        }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        {
            log.Write($"could not index {Path.GetFileName(file)}: {error.Message}");
        }
        return Task.CompletedTask;
    }

    public void AbandonProcessing(long id)
    {
        Change(() => processing.Remove(id));
        // A database error is ignored, so the row may remain even though it is no longer marked as
        // processing.
        TryDatabase(() => database.DeleteRecording(id));
    }

    /// <summary>
    /// Each check below ends with an error or a prompt instead of a job, in this order: an unsaved
    /// or busy row, service off, free calls awaiting an answer, no resolvable settings, a Lanvovex
    /// spending block. Only after every check passes is a job started and the row marked Pending.
    /// </summary>
    public Task TranscribeAsync(Recording recording, bool? summarizeAfter = null)
    {
        if (recording.Id is not {} id || Locked(() =>
                transcribing.Contains(id) || processing.ContainsKey(id)))
            return Task.CompletedTask;
        if (AI.Service == AIService.Off)
        {
            Change(() => transcriptionErrors[id] = AIIsOff);
            return Task.CompletedTask;
        }
        if (FreeCallsNeedAnAnswer)
        {
            // The row's error is cleared and the prompt is assigned directly, replacing any prompt
            // already shown and naming this row.
            Change(() =>
            {
                transcriptionErrors.Remove(id);
                trialPrompt = new TrialPrompt(id, false);
            });
            return Task.CompletedTask;
        }
        if (TranscriptionSettings() is not {} resolved)
        {
            Change(() => transcriptionErrors[id] = SignInNeeded);
            return Task.CompletedTask;
        }
        if (resolved.Provider == AIProvider.Lanvovex &&
            Account.SpendingBlock is {} block)
        {
            Change(() => transcriptionErrors[id] = block);
            return Task.CompletedTask;
        }
        // Noted only for Lanvovex, and only after the refusal checks above have passed.
        if (resolved.Provider == AIProvider.Lanvovex) Account.NoteTrialCallChosen();
        // StartJob repeats the busy check under the lock. If two callers both pass the first
        // check, only one of them gets a token.
        if (StartJob(id, replacing: false) is not {} token)
            return Task.CompletedTask;
        TryDatabase(() => database.SetTranscriptStatus(TranscriptStatus.Pending, id));

        var client = Client(resolved);
        var file = PathOf(recording);
        // Lanvovex runs as a server job that is submitted and then polled. Other providers return
        // the transcript from a single call.
        return resolved.Provider == AIProvider.Lanvovex
            ? SubmitAndPollAsync(id, recording, client, file, summarizeAfter, token)
            : TranscribeDirectlyAsync(id, recording, client, file, summarizeAfter, token);
    }

    /// <summary>
    /// The job ID and the submit time are stored right after submission, so ResumeTranscriptions
    /// can continue polling after a restart. Polling then starts from zero polls. Cancellation ends
    /// the task quietly. Any other error, including a database error from storing the job, goes to
    /// FinishTranscription.
    /// </summary>
    async Task SubmitAndPollAsync(long id, Recording recording, TranscriptionClient client,
        string file, bool? summarizeAfter, CancellationToken cancellation)
    {
        try
        {
            var job = await client.SubmitAsync(file, cancellation);
            database.SetTranscriptJob(job.Id, time.GetUtcNow(), id);
            await PollJobAsync(job.Id, recording, client, 0, summarizeAfter, cancellation);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { await FinishTranscription(id, recording, client.Settings, error); }
    }

    async Task TranscribeDirectlyAsync(long id, Recording recording, TranscriptionClient client,
        string file, bool? summarizeAfter, CancellationToken cancellation)
    {
        try
        {
            var started = time.GetUtcNow();
            // The summary task is awaited only after FinishTranscription has cleared the busy
            // state and bumped the revision. A summary that takes long does not keep the row
            // marked as transcribing.
            var summary = SaveTranscription(await client.TranscribeAsync(file, cancellation), recording,
                client.Settings.Model, started, summarizeAfter);
            await FinishTranscription(id, recording, client.Settings, null);
            await summary;
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { await FinishTranscription(id, recording, client.Settings, error); }
    }

    // The wait hints the server gives are used instead of asking again at the usual spacing.
    // `startPolls` resumes the spacing of a job the app was waiting on before it was quit.
    async Task PollJobAsync(string jobID, Recording recording, TranscriptionClient client,
        int startPolls, bool? summarizeAfter, CancellationToken cancellation)
    {
        if (recording.Id is not {} id) return;
        // When resuming, elapsed time for the log is measured from the job's stored start.
        // Otherwise it is measured from now.
        var started = recording.TranscriptJobStartedAt ?? time.GetUtcNow();
        var polls = startPolls;
        double? hint = null;
        for (;;)
        {
            // PollDelay returns null once the schedule is used up. That ends the loop, and the job
            // then ends as TookTooLong.
            if (TranscriptionClient.PollDelay(polls) is not {} interval) break;
            try
            {
                // The wait is the larger of the scheduled interval and the server's hint. Example:
                // with an interval of 10 s and a hint of 30, the wait is 30 s; with a hint of 4,
                // it is 10 s. The hint stays until another Running answer replaces it.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(interval, hint ?? 0)), time, cancellation);
            }
            catch (OperationCanceledException) { return; }

            // The count is stored before the server is asked, so a restart resumes with the same
            // spacing even if this poll fails.
            var counted = ++polls;
            TryDatabase(() => database.SetTranscriptJobPolls(counted, id));
            try
            {
                switch (await client.PollAsync(jobID, cancellation))
                {
                    case TranscriptionClient.Poll.Running r:
                        hint = r.WaitHint;
                        continue;
                    // This branch returns in every case, whether saving the result succeeded,
                    // failed or was cancelled.
                    case TranscriptionClient.Poll.Done r:
                        try
                        {
                            var result = await client.FinishAsync(r.Json, PathOf(recording),
                                client.SubmitAndWaitAsync, cancellation);
                            var summary = SaveTranscription(result, recording, client.Settings.Model, started,
                                summarizeAfter);
                            await FinishTranscription(id, recording, client.Settings, null);
                            await summary;
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception error) { await FinishTranscription(id, recording, client.Settings, error); }
                        return;
                    // The server's message is wrapped with status 200, which FinishTranscription
                    // recognises, so it shows the Detail text instead of the exception message.
                    case TranscriptionClient.Poll.Failed r:
                        await FinishTranscription(id, recording, client.Settings,
                            TranscriptionError.Server(200, r.Message));
                        return;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (TranscriptionError error)
            {
                await FinishTranscription(id, recording, client.Settings, error);
                return;
            }
            catch (HttpRequestException error)
            {
                // A network error is only logged. The loop keeps polling on the schedule, so a
                // short outage does not fail the job.
                log.Write(FormattableString.Invariant(
                    $"poll of job {jobID} failed ({polls}): {Log.Describe(error)}"));
            }
        }

        // The server job is cancelled before the row is failed with status 504.
        await client.CancelAsync(jobID);
        await FinishTranscription(id, recording, client.Settings,
            TranscriptionError.Server(504, TookTooLong));
    }

    /// <summary>
    /// Writes the turns as segments and returns the summary task, if any, for the caller to await
    /// after finishing the transcription. A database error here propagates to the caller, which
    /// passes it to FinishTranscription. A transcript with no turns is still saved but never
    /// summarized.
    /// </summary>
    Task SaveTranscription(TranscriptionResult result, Recording recording, string model,
        DateTimeOffset started, bool? summarizeAfter)
    {
        if (recording.Id is not {} id) return Task.CompletedTask;
        var segments = result.Turns.Select(turn => new TranscriptSegment
        {
            RecordingId = id, Channel = turn.Channel, Speaker = turn.Speaker,
            StartTime = turn.Start, EndTime = turn.End, Text = turn.Text
        }).ToList();
        database.SaveTranscript(id, segments, result.Language, model);
        log.Write(FormattableString.Invariant(
            $"transcribed {recording.FileName}: {segments.Count} turns in {(time.GetUtcNow() - started).TotalSeconds:F1} s"));

        // A non-null summarizeAfter overrides AI.AutoSummarize. Example: null with AutoSummarize
        // on gives a summary, and false never does.
        if ((summarizeAfter ?? AI.AutoSummarize) &&
            AI.Service != AIService.Off && segments.Count > 0 &&
            SummarySettings() is not null)
            return SummarizeAsync(recording);
        return Task.CompletedTask;
    }

    /// <summary>
    /// There are three outcomes. Success clears the row's error. A TrialEnded error also clears it
    /// and resets the status. Any other error marks the row Failed and records a message. In every
    /// case the row leaves transcribing and transcriptionJobs, and transcriptRevision goes up.
    /// </summary>
    Task FinishTranscription(long id, Recording recording, TranscriptionSettings used, Exception? error)
    {
        var trialEnded = error is TranscriptionError {Reason: TranscriptionError.Kind.TrialEnded};
        if (trialEnded)
        {
            // A row that already had a transcript stays Done. Otherwise it goes back to None
            // instead of Failed.
            var kept = recording.TranscriptStatus == TranscriptStatus.Done
                ? TranscriptStatus.Done : TranscriptStatus.None;
            TryDatabase(() => database.SetTranscriptStatus(kept, id));
        }
        else if (error is not null)
        {
            TryDatabase(() => database.SetTranscriptStatus(TranscriptStatus.Failed, id));
            log.Write($"transcription of {recording.FileName} failed: {Log.Describe(error)}");
        }
        // A success is credited to the account only when it went through Lanvovex while signed in.
        var withAccount = error is null && used.Provider == AIProvider.Lanvovex && Account.IsSignedIn;
        Change(() =>
        {
            // Server failures with status 200 show their Detail text. Every other error shows its
            // Message.
            if (error is null || trialEnded) transcriptionErrors.Remove(id);
            else transcriptionErrors[id] = error is TranscriptionError
                { Reason: TranscriptionError.Kind.Server, Status: 200 } failure
                ? failure.Detail : error.Message;
            if (withAccount) lastTranscribedWithAccount = id;
            transcribing.Remove(id);
            transcriptionJobs.Remove(id);
            transcriptRevision++;
        });
        // The trial handling and the event run after the lock has been released.
        if (trialEnded) FreeCallsRanOut(id);
        if (withAccount) TranscribedWithAccount?.Invoke(id);
        // The account is refreshed after every Lanvovex attempt, whether it succeeded or failed.
        return used.Provider == AIProvider.Lanvovex
            ? Account.RefreshAsync()
            : Task.CompletedTask;
    }

    /// <summary>
    /// Ends the trial on the account and shows a prompt naming this row, unless a prompt is already
    /// showing.
    /// </summary>
    void FreeCallsRanOut(long id)
    {
        Account.EndTrial();
        Prompt(shown => shown ?? new TrialPrompt(id, true));
    }

    public Task SummarizeAsync(Recording recording)
    {
        // A missing Id or a summary already running returns quietly. Every later refusal records
        // an error for the row.
        if (recording.Id is not {} id || Locked(() => summarizing.Contains(id)))
            return Task.CompletedTask;
        // Read the recording and its transcript afresh rather than trusting the recording handed in.
        var current = TryDatabase(() => database.Recording(id)) ?? recording;
        var segments = TryDatabase(() => database.Segments(id)) ?? [];
        if (segments.Count == 0)
        {
            Change(() => summaryErrors[id] = L.T("Transcribe the recording first; the summary is made from the transcript."));
            return Task.CompletedTask;
        }
        if (AI.Service == AIService.Off)
        {
            Change(() => summaryErrors[id] = AIIsOff);
            return Task.CompletedTask;
        }
        if (SummarySettings() is not { } resolved)
        {
            Change(() => summaryErrors[id] = SignInNeeded);
            return Task.CompletedTask;
        }
        if (resolved.Provider == AIProvider.Lanvovex &&
            Account.SpendingBlock is {} block)
        {
            Change(() => summaryErrors[id] = block);
            return Task.CompletedTask;
        }
        // summarizing.Add under the lock settles a race between two callers. Only the caller that
        // adds the ID starts the summary and clears the old error.
        bool started = false;
        Change(() =>
        {
            started = summarizing.Add(id);
            if (started) summaryErrors.Remove(id);
        });
        return started ? SummarizeAsync(id, current, segments, resolved, AllTags) : Task.CompletedTask;
    }

    /// <summary>
    /// Shows Checking… and then the answer. Before the check, WithSummaryModelAsync may fill in an
    /// empty model.
    /// </summary>
    public async Task CheckSummaryConnectionAsync()
    {
        if (SummarySettings() is not {} resolved)
        {
            Change(() => summaryConnectionStatus = SignInNeeded);
            return;
        }
        Change(() => summaryConnectionStatus = L.T("Checking…"));
        var status = await new SummaryClient(await WithSummaryModelAsync(resolved), http, appVersion)
            .CheckConnectionAsync();
        if (SummarySettings() is {} current && current.IsSameService(resolved))
        {
            // Only the answer for the settings that asked is shown.
            Change(() => summaryConnectionStatus = status);
        }
    }

    /// <summary>
    /// A model is looked up only for non-Lanvovex settings that have an empty model. It is stored
    /// only while the saved settings still match and are still empty, so a model the user chose in
    /// the meantime is kept.
    /// </summary>
    async Task<SummarySettings> WithSummaryModelAsync(SummarySettings resolved)
    {
        // Example: a provider other than Lanvovex with Model set to a blank string trims to length
        // 0, so a model list is fetched. A model that is not blank is returned unchanged.
        if (resolved.Provider == AIProvider.Lanvovex || resolved.Model.TrimWhitespaces().Length > 0)
            return resolved;
        var models = await ModelList.FetchAsync(resolved, AIPurpose.Summary,
            http, appVersion, CancellationToken.None);
        var chosen = ModelList.LikelyChatModel(models.Names);
        // When no likely chat model is found, the settings come back unchanged with their empty
        // model.
        if (chosen is null) return resolved;
        log.Write($"summary model not set, using {chosen}");
        var stored = AI.Summary;
        if (stored.IsSameService(resolved) && stored.Model.Length == 0)
            AI.Summary = stored with {Model = chosen};
        // The caller gets the chosen model even when the stored settings were left unchanged.
        return resolved with {Model = chosen};
    }

    public void Choose(AIPreset preset, AIPurpose purpose)
    {
        // Nothing changes unless AI.Choose reports a change. Then only the status for the purpose
        // that changed is cleared.
        if (!AI.Choose(preset, purpose)) return;
        Change(() => { if (purpose == AIPurpose.Transcription) connectionStatus = null;
            else summaryConnectionStatus = null; });
    }

    public async Task CheckConnectionAsync()
    {
        if (TranscriptionSettings() is not {} resolved)
        {
            Change(() => connectionStatus = SignInNeeded);
            return;
        }
        Change(() => connectionStatus = L.T("Checking…"));
        // A fresh client is built from the settings resolved at the start of the check.
        var status = await Client(resolved).CheckConnectionAsync();
        // Only the result for the settings that asked is shown: the service, model or
        // library overrides may have changed while the check was running.
        if (TranscriptionSettings() is {} current && current.IsSameService(resolved))
            Change(() => connectionStatus = status);
    }

    // Resolved per call, so token changes and reconnects take effect immediately.
    public TranscriptionSettings? TranscriptionSettings()
    {
        // For Lanvovex, the account's server, device token and model replace the ones in the
        // stored settings.
        var ai = AI.Transcription;
        if (ai.Provider != AIProvider.Lanvovex) return ai;
        // Lanvovex needs a device token. A null result makes callers report SignInNeeded.
        return Account.DeviceToken is {} token
            ? ai with {Server = Account.Server.OriginalString, ApiKey = token,
                Model = Account.Model("transcription", "whisper-lt")}
            : null;
    }

    /// <summary>
    /// Resolved the same way as TranscriptionSettings, but with the account's chat model.
    /// </summary>
    public SummarySettings? SummarySettings()
    {
        var ai = AI.Summary;
        if (ai.Provider != AIProvider.Lanvovex) return ai;
        return Account.DeviceToken is {} token
            ? ai with {Server = Account.Server.OriginalString, ApiKey = token,
                Model = Account.Model("chat", "chat-lt")}
            : null;
    }

    public Task SyncFolderAsync()
    {
        // The names of calls being recorded are copied under the lock before the worker starts.
        // The set therefore matches the moment of the call.
        var processingFiles = Locked(() => processing.Values.ToHashSet(StringComparer.Ordinal));
        return Task.Run(() =>
        {
            // The names come from the directory listing, not from reading the files.
            string[] files;
            // An unreadable folder ends the sync quietly, without marking anything.
            try { files = Directory.GetFiles(Folder); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { return; }
            var found = files.Where(RecordingFiles.IsRecording).ToList();
            // A database error stops the rest of the sync, including MarkMissing, and is logged.
            try
            {
                // Only recordings not yet known are read.
                var known = database.KnownFileNames();
                foreach (var file in found.Where(file => !known.Contains(Path.GetFileName(file))))
                {
                    // The notes are only removed once the recording has been saved.
                    database.SaveRecording(RecordingFiles.Describe(file, audio, time));
                    RecordingFiles.RemoveNotes(file);
                }
                var present = found.Select(file => Path.GetFileName(file)).ToHashSet(StringComparer.Ordinal);
                // A call still being recorded must not be marked as missing.
                present.UnionWith(processingFiles);
                // MarkMissing receives the names found on disk together with the names of calls
                // being recorded.
                database.MarkMissing(present);
            }
            catch (Exception error) when (AppDatabase.IsDatabaseError(error))
            {
                log.Write($"folder sync failed: {error.Message}");
            }
        });
    }

    /// <summary>
    /// Describes and saves each given file without checking KnownFileNames. A database error for
    /// one file is logged, and the remaining files still run.
    /// </summary>
    public Task ReindexAsync(IReadOnlyList<string> files) => Task.Run(() =>
    {
        foreach (var file in files)
        {
            try
            {
                database.SaveRecording(RecordingFiles.Describe(file, audio, time));
                RecordingFiles.RemoveNotes(file);
            }
            catch (Exception error) when (AppDatabase.IsDatabaseError(error))
            { log.Write($"could not reindex {Path.GetFileName(file)}: {error.Message}"); }
        }
    });

    /// <summary>
    /// These lookups return null or an empty list when the database fails. They do not throw.
    /// </summary>
    public Recording? Recording(long id) => TryDatabase(() => database.Recording(id));
    public Recording? Recording(string fileName) => TryDatabase(() => database.Recording(fileName));
    public IReadOnlyList<TranscriptSegment> Segments(Recording recording) =>
        recording.Id is {} id ? TryDatabase(() => database.Segments(id)) ?? [] : [];
    public IReadOnlyList<Agreement> Agreements(Recording recording) =>
        recording.Id is not {} id ? [] :
        [.. (TryDatabase(() => database.Agreements(id)) ?? [])
            .Where(agreement => agreement.Status != AgreementStatus.Dismissed)];

    public void SetSpeakerName(string? name, int number, Recording recording)
    {
        if (recording.Id is not {} id) return;
        // The name is passed through Speaker.CleanName before it is written.
        try { database.SetSpeakerName(Speaker.CleanName(name), number, id); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        { log.Write($"could not name a speaker of {recording.FileName}: {error.Message}"); }
    }

    public void SetAction(int index, bool done, Recording recording)
    {
        if (recording.Id is not {} id) return;
        try { database.SetAction(index, done, id); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        { log.Write($"could not update an action item of {recording.FileName}: {error.Message}"); }
    }

    public void Dismiss(Agreement agreement)
    {
        try { database.SaveAgreement(agreement with {Status = AgreementStatus.Dismissed}); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        { log.Write($"could not dismiss an agreement: {error.Message}"); }
        // The revision goes up after the save attempt whether or not the save succeeded.
        Change(() => agreementRevision++);
    }

    public IReadOnlyList<TranscriptSearchHit> SearchTranscripts(string query, int limit) =>
        TryDatabase(() => database.SearchTranscripts(query, limit)) ?? [];

    public IReadOnlyList<SearchResult> SearchResults(string searchText,
        IReadOnlySet<string> sourceFilter, IReadOnlySet<string> tagFilter)
    {
        var query = searchText.TrimWhitespaces();
        // Transcript search runs only for text that is not blank and is capped at 50 hits. The
        // untrimmed text and the filtered snapshot are still passed to
        // LibraryQueries.SearchResults.
        var hits = query.Length == 0 ? [] : SearchTranscripts(query, 50);
        return LibraryQueries.SearchResults(searchText, LibraryQueries.Filtered(Recordings, sourceFilter, tagFilter), hits);
    }

    public TranscriptExport TranscriptExport(Recording recording) =>
        new(recording, Segments(recording)) { Agreements = Agreements(recording) };

    public void Save(Recording recording)
    {
        if (recording.Id is not {} id) return;
        // Writes only the title and the notes. Other edits to the passed recording are not saved
        // here.
        try { database.SetTitleAndNotes(recording.Title, recording.Notes, id); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error))
        { log.Write($"could not save {recording.FileName}: {error.Message}"); }
    }

    public Task TrashAsync(Recording recording)
    {
        if (recording.Id is not {} id) return Task.CompletedTask;
        // The local job is cancelled first, so the poll loop returns without writing to a row that
        // is about to be deleted.
        Change(() =>
        {
            if (transcriptionJobs.Remove(id, out var job)) job.Cancel();
            transcribing.Remove(id);
        });
        // The server is told to let go of the job too.
        Task cancellation = recording.TranscriptJobID is {} server &&
            TranscriptionSettings() is {Provider: AIProvider.Lanvovex} resolved
            ? Client(resolved).CancelAsync(server)
            : Task.CompletedTask;
        // The file is trashed before the row is deleted. If trashing throws, the row is kept and
        // the error is logged.
        try
        {
            var file = PathOf(recording);
            if (File.Exists(file)) trash.Trash(file);
            database.DeleteRecording(id);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException ||
            AppDatabase.IsDatabaseError(error))
        {
            log.Write($"could not trash {recording.FileName}: {error.Message}");
        }
        // The server cancellation is returned and may still be running after the local work is
        // done.
        return cancellation;
    }

    /// <summary>
    /// A new client for each use, built from settings resolved at that moment.
    /// </summary>
    TranscriptionClient Client(TranscriptionSettings resolved) =>
        new(resolved, http, appVersion, audio, log, time);

    /// <summary>
    /// With replacing false, rows that are already transcribing or processing are refused, and an
    /// old error is cleared. With replacing true, the job always takes over and cancels any earlier
    /// job for the row. A null result means the job was refused.
    /// </summary>
    CancellationToken? StartJob(long id, bool replacing)
    {
        var job = new CancellationTokenSource();
        var started = false;
        Change(() =>
        {
            if (!replacing && (transcribing.Contains(id) || processing.ContainsKey(id))) return;
            if (transcriptionJobs.Remove(id, out var previous)) previous.Cancel();
            transcriptionJobs[id] = job;
            transcribing.Add(id);
            if (!replacing) transcriptionErrors.Remove(id);
            started = true;
        });
        return started ? job.Token : null;
    }

    void TryTrash(string file)
    {
        // Failures while moving the file to the trash are ignored.
        try { if (File.Exists(file)) trash.Trash(file); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Runs on whichever thread raises RecordingsChanged. A failed read keeps the previous snapshot
    /// and raises no Changed.
    /// </summary>
    void ReloadRecordings()
    {
        var loaded = TryDatabase(database.Recordings);
        if (loaded is null) return;
        Change(() => recordings = loaded);
    }

    /// <summary>
    /// Turns database errors into null. Any other exception propagates.
    /// </summary>
    static T? TryDatabase<T>(Func<T> read) where T : class
    {
        try { return read(); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error)) { return null; }
    }

    /// <summary>
    /// Swallows database errors. Any other exception propagates.
    /// </summary>
    static void TryDatabase(Action write)
    {
        try { write(); }
        catch (Exception error) when (AppDatabase.IsDatabaseError(error)) { }
    }

    T Locked<T>(Func<T> read)
    {
        using (gate.EnterScope()) return read();
    }

    /// <summary>
    /// Changed is raised after every change, including one that altered nothing, and only after the
    /// lock has been released.
    /// </summary>
    void Change(Action change)
    {
        using (gate.EnterScope()) change();
        Changed?.Invoke();
    }
}
