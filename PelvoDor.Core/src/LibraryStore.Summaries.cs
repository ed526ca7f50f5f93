namespace PelvoDor.Core;

public sealed partial class LibraryStore
{
    /// <summary>
    /// Writes the summary of a call whose summarizing has been registered, in the summary language
    /// chosen, with the speakers labelled as SaveSummary maps them back. The call leaves Summarizing
    /// whatever happens; a failure is kept in SummaryErrors and nothing is saved, and an ended trial
    /// shows the free-calls prompt instead.
    /// </summary>
    async Task SummarizeAsync(long id, Recording recording, IReadOnlyList<TranscriptSegment> segments,
        SummarySettings resolved, IReadOnlyList<string> knownTags)
    {
        Exception? error = null;
        var used = resolved;
        try
        {
            var started = time.GetUtcNow();
            used = await WithSummaryModelAsync(resolved);
            var summary = await new SummaryClient(used, http, appVersion).SummarizeAsync(segments, knownTags,
                recording.StartedAt, SummaryLanguage.Rule(SummaryLanguage.Chosen(settings), language),
                segment => recording.ExportLabel(segment, localized: false));
            database.SaveSummary(summary, used.Model ?? "", id);
            log.Write(FormattableString.Invariant(
                $"summarized {recording.FileName} in {(time.GetUtcNow() - started).TotalSeconds:F1} s"));
        }
        catch (Exception failure)
        {
            error = failure;
            log.Write($"summary of {recording.FileName} failed: {Log.Describe(failure)}");
        }
        var trialEnded = error is SummaryError {Reason: SummaryError.Kind.TrialEnded};
        Change(() =>
        {
            summarizing.Remove(id);
            if (error is null || trialEnded) summaryErrors.Remove(id);
            else summaryErrors[id] = error.Message;
            // A new summary brings new suggested agreements.
            if (error is null) agreementRevision++;
        });
        if (trialEnded) FreeCallsRanOut(id);
        if (used.Provider == AIProvider.Lanvovex) await Account.RefreshAsync();
    }

    /// <summary>
    /// Hands an agreement, as edited, to a calendar and keeps it as added. Why the calendar could
    /// not take it is kept in AgreementErrors under the agreement's id.
    /// </summary>
    public void AddToCalendar(Agreement agreement, Recording recording, CalendarDestination destination)
    {
        string? error = null;
        try
        {
            calendarWriter.Add(agreement, recording, destination);
        }
        catch (Exception failure) when (failure is CalendarWriteError or IOException or UnauthorizedAccessException)
        {
            error = failure.Message;
            log.Write($"could not add an agreement of {recording.FileName} to a calendar: {failure.Message}");
        }
        if (error is null)
        {
            try { database.SaveAgreement(agreement with {Status = AgreementStatus.Added}); }
            catch (Exception failure) when (AppDatabase.IsDatabaseError(failure))
            { log.Write($"could not mark an agreement added: {failure.Message}"); }
        }
        Change(() =>
        {
            if (agreement.Id is {} id)
            {
                if (error is null) agreementErrors.Remove(id);
                else agreementErrors[id] = error;
            }
            agreementRevision++;
        });
    }
}
