using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// One call: its summary, decisions, actions, tags, agreements and transcript,
/// with a transcript search and playback the transcript follows. The title and
/// notes are saved a moment after typing stops; transcribing and summarizing go
/// through <see cref="LibraryViewModel"/>.
/// </summary>
public sealed class CallDetailViewModel : Observable
{
    private readonly LibraryViewModel owner;
    private readonly LibraryStore library;
    private readonly DispatcherTimer saveTimer;
    private Recording recording;

    // The two text fields the user edits here: the call's own name or heading, and
    // the notes. Both are not saved while they are being typed but a moment after
    // the last key.
    private string title;
    private string notes;

    // The heading this view was last told about: whether the typed title is still
    // the library's, which is what decides a change from outside replaces it.
    private string shownTitle;

    // The segments behind the rows, kept so a match can be found without walking
    // the rows.
    private IReadOnlyList<TranscriptSegment> segments = Array.Empty<TranscriptSegment>();
    private IReadOnlyList<TranscriptMatch> matches = Array.Empty<TranscriptMatch>();
    private int current;

    // What is read aloud accompanies the text: the segment it is reading is marked
    // and the view follows it, without taking the users scroll over (following).
    private int? spoken;
    private bool following = true;
    private bool isPlaying;

    // The tag box: where a new tag is typed and what it offers to finish, and the
    // transcript search box.
    private string newTag = "";
    private bool addingTag;
    private string query = "";

    // Which owner's actions are shown while both kinds exist; see <see cref="ActionFilter"/>.
    private int actionFilter;
    private int transcriptRevision;
    private int agreementRevision;

    public CallDetailViewModel(LibraryViewModel owner, Recording recording, Dispatcher dispatcher)
    {
        this.owner = owner;
        library = owner.Library;
        this.recording = recording;
        shownTitle = recording.Heading;
        title = recording.Heading;
        notes = recording.Notes ?? "";
        // Edits are debounced: SaveSoon restarts this timer on every change, so Save runs 0.8
        // seconds after the last keystroke. It ticks on the view's dispatcher at background
        // priority and stays off until the first edit.
        saveTimer = new DispatcherTimer(TimeSpan.FromSeconds(0.8), DispatcherPriority.Background, (_, _) => Save(), dispatcher)
        {
            IsEnabled = false
        };
        // The revisions are captured before loading, so the first Update reloads only if they have
        // moved since.
        transcriptRevision = library.TranscriptRevision;
        agreementRevision = library.AgreementRevision;
        // Segments load before Rebuild. Agreements load independently.
        LoadSegments();
        LoadAgreements();
        Rebuild();
    }

    /// <summary>
    /// Scroll the transcript to a segment, centred or not. The view does the
    /// scrolling; this side finds the row.
    /// </summary>
    public event Action<int, bool>? ScrollToSegment;

    /// <summary>Play the recording from a moment: the transcript slider and an agreement that names one.</summary>
    public Action<double>? PlayFrom { get; set; }

    public LibraryViewModel Parent => owner;
    public Recording Recording => recording;
    private bool IsOff => library.AI.Service == AIService.Off;
    private bool HasTranscriptDone => recording.TranscriptStatus == TranscriptStatus.Done;

    /// <summary>A transcript at no cost, while there is none yet and the library offers one.</summary>
    private bool OffersFree => !HasTranscriptDone && library.OffersFreeTranscript;

    /// <summary>No service is set up and nothing is offered for free.</summary>
    private bool OfferIsOff => IsOff && !OffersFree;

    public long? Id => recording.Id;

    // What the title and notes fields would be. While the user is typing, the
    // library still has the old values and the fields would be fought back to
    // them on every change above.
    public string Title
    {
        get => title;
        set
        {
            // A null from the binding is stored as empty. An unchanged value schedules no save.
            if (!Set(ref title, value ?? "")) return;
            SaveSoon();
        }
    }

    public string Notes
    {
        get => notes;
        set
        {
            if (!Set(ref notes, value ?? "")) return;
            SaveSoon();
        }
    }

    /// <summary>What to show where there was no heading to overwrite.</summary>
    public string TitlePrompt => recording.SummaryTopic ?? recording.ChannelName;

    /// <summary>The channel, when the heading is not already it.</summary>
    public string ChannelLine => recording.Heading == recording.ChannelName ? "" : recording.ChannelName;

    // ------------------------------------------------------------------
    // Transcript search
    //
    // Typing pulls the view to the first match from the line being read. The
    // buttons step and play nothing.
    // ------------------------------------------------------------------
    public string Query
    {
        get => query;
        set
        {
            if (!Set(ref query, value ?? "")) return;
            FindMatches();
            if (matches.Count > 0) Reveal();
        }
    }
    public bool IsSearchingTranscript => Query.Trim().Length > 0;
    public string MatchText => matches.Count == 0 ? L.T("No matches") : L.T("{0} of {1}", current + 1, matches.Count);
    public void Step(int by)
    {
        if (matches.Count == 0) return;
        // Adding the count keeps the result non-negative when stepping back. With 5 matches,
        // stepping -1 from 0 gives (0 - 1 + 5) % 5 = 4. Steps larger than the count in magnitude
        // are not wrapped this way.
        current = (current + by + matches.Count) % matches.Count;
        ShowHighlights();
        Reveal();
    }

    private void FindMatches()
    {
        matches = TranscriptSearch.Matches(query, segments);
        // The first match at or after the line being read is selected, or the first overall when
        // nothing is playing.
        int from = spoken ?? 0;
        (TranscriptMatch match, int index) first = matches.Select((match, index) => (match, index)).FirstOrDefault(pair => pair.match.Segment >= from);
        // FirstOrDefault on a tuple yields (null, 0) when nothing qualifies. The null check makes
        // that fall back to match 0.
        current = matches.Count > 0 && first.match is not null ? first.index : 0;
        ShowHighlights();
        Changed(nameof(IsSearchingTranscript));
    }

    private void ShowHighlights()
    {
        // Matches are numbered in search order, so only the row holding match number current gets
        // the active highlight. Rows without matches get an empty list from the lookup.
        ILookup<int, (TranscriptMatch match, int number)> bySegment = matches.Select((match, number) => (match, number)).ToLookup(pair => pair.match.Segment);
        foreach (SegmentRowModel row in Segments)
        {
            row.Highlights = [.. bySegment[row.Index].Select(pair => new TextHighlight(pair.match.Start, pair.match.Length, pair.number == current))];
        }
        Changed(nameof(MatchText));
    }

    // ------------------------------------------------------------------
    // The body
    // ------------------------------------------------------------------
    public string When => DayText.Title(recording.StartedAt) + ", " + DateText.ShortTime(recording.StartedAt);
    public string Duration => recording.DurationShort;
    public CallState State { get; private set; }
    public bool IsProcessing => State == CallState.Processing;
    public bool IsPlayable => !IsProcessing;
    public bool HasSummary { get; private set; }
    public bool ShowsOffer { get; private set; }
    public bool ShowsProgress { get; private set; }
    public string SummaryText => recording.SummaryLong ?? "";
    public ObservableCollection<string> Points { get; } = new();
    public bool HasPoints => Points.Count > 0;
    public string? SummaryError => Error(library.SummaryErrors);
    public bool HasSummaryError => SummaryError is not null;

    /// <summary>A summary can be redone only while a service is set up.</summary>
    public bool CanRedo => library.AI.Service != AIService.Off;

    public string ProgressTitle => State == CallState.Transcribing ? L.T("Transcribing…") : L.T("Summarizing…");

    public string ProgressDetail => State == CallState.Transcribing
        ? L.T("The transcript, summary and tags appear here in a few minutes; a long call takes longer. You can keep working or quit: the app picks the result up when it is back.")
        : L.T("The summary and tags appear here in a moment.");

    public string OfferTitle => OfferIsOff
        ? L.T("Transcripts are off")
        : HasTranscriptDone ? L.T("No summary yet") : L.T("Not transcribed yet");

    public string OfferDetail => OfferIsOff
        ? L.T("Choose a service to get transcripts, summaries and tags.")
        : L.T("Get a transcript showing who said what, a short summary and tags.");

    public string OfferButton => OffersFree
        ? L.T("Transcribe Free")
        : OfferIsOff
            ? L.T("Set Up…")
            : HasTranscriptDone ? L.T("Summarize") : L.T("Transcribe & Summarize");

    public string? OfferError => Error(library.TranscriptionErrors) ?? Error(library.SummaryErrors);
    public bool HasOfferError => OfferError is not null;

    public string TranscribeMenuTitle => HasTranscriptDone ? L.T("Transcribe Again") : L.T("Transcribe");
    public string SummarizeMenuTitle => recording.SummaryLong is not null ? L.T("Summarize Again") : L.T("Summarize");
    public bool CanTranscribe => !IsOff;
    public bool CanSummarize => !IsOff && HasTranscriptDone;
    public bool CanExport => HasTranscriptDone;

    /// <summary>
    /// A recording without an Id never shows an error.
    /// </summary>
    private string? Error(IReadOnlyDictionary<long, string> errors) => recording.Id is { } id ? errors.GetValueOrDefault(id) : null;

    // ------------------------------------------------------------------
    // Decisions
    // ------------------------------------------------------------------
    public ObservableCollection<DecisionGroupModel> DecisionGroups { get; } = new();
    public bool HasDecisions => DecisionGroups.Count > 0;

    public void CopyDecisions()
    {
        string markdown = string.Join("\n", (recording.SummaryDecisions ?? []).Select(decision => decision.Markdown));
        System.Windows.Clipboard.SetText(markdown);
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------
    public ObservableCollection<ActionGroupModel> ActionGroups { get; } = new();
    /// <summary>
    /// This is also true when stored actions exist but no groups are shown, for example before the
    /// summary is displayed.
    /// </summary>
    public bool HasActions => ActionGroups.Count > 0 || (recording.SummaryActions?.Count ?? 0) > 0;
    public string ActionsDone { get; private set; } = "";

    /// <summary>
    /// Whether the actions are divided between you and them: some are yours and
    /// some are theirs.
    /// </summary>
    public bool ActionsAreSplit { get; private set; }

    /// <summary>
    /// Which owner's actions are shown while both kinds exist: 0 all, 1 yours,
    /// 2 theirs.
    /// </summary>
    public int ActionFilter
    {
        get => actionFilter;
        set
        {
            if (!Set(ref actionFilter, value)) return;
            RebuildActions();
        }
    }

    public bool ShowsAllActions
    {
        get => actionFilter == 0;
        set { if (value) ActionFilter = 0; }
    }

    public bool ShowsYourActions
    {
        get => actionFilter == 1;
        set { if (value) ActionFilter = 1; }
    }

    public bool ShowsTheirActions
    {
        get => actionFilter == 2;
        set { if (value) ActionFilter = 2; }
    }

    /// <summary>
    /// What is on the clipboard matches what the filter shows.
    /// </summary>
    public string ActionsList => string.Join("\n", ShownActions().Select(entry => entry.item.Markdown));

    public string ShareTitle => recording.TitleOrChannel;

    public void CopyActions() => System.Windows.Clipboard.SetText(ActionsList);

    public void SetActionDone(ActionRowModel action) => library.SetAction(action.Index, !action.Done, recording);

    // ------------------------------------------------------------------
    // Transcript
    //
    // The rows are built only when the transcript or its speakers change, not
    // on every edit or play: a recording the length of a real call is far too
    // many rows for that to be free.
    // ------------------------------------------------------------------
    public ObservableCollection<SegmentRowModel> Segments { get; } = new();
    public bool HasTranscript => Segments.Count > 0;
    public bool HasNoTranscript => !HasTranscript;

    private void LoadSegments()
    {
        segments = library.Segments(recording);
        Segments.Clear();
        for (int index = 0; index < segments.Count; index++)
        {
            TranscriptSegment segment = segments[index];
            Speaker? speaker = recording.SpeakerOf(segment);
            Segments.Add(new SegmentRowModel(index, segment, SpeakerText(segment), speaker?.Number, speaker?.Name));
        }
        // The spoken mark is cleared first so the search that follows starts from the first match.
        // The old index may not exist in the new rows.
        spoken = null;
        FindMatches();
        ChangedAll(nameof(HasTranscript), nameof(HasNoTranscript));
    }

    private string SpeakerText(TranscriptSegment segment) => segment.Channel == TranscriptChannel.Me
        ? L.T("You")
        : recording.SpeakerLabel(segment, true) ?? L.T("Them");

    private bool SpeakersChanged()
    {
        // This returns false when the counts differ. A length change is handled by the revision
        // check, not here.
        return Segments.Count == segments.Count && segments.Zip(Segments).Any(pair => SpeakerText(pair.First) != pair.Second.Speaker);
    }

    // ------------------------------------------------------------------
    // The call
    // ------------------------------------------------------------------

    /// <summary>The recording's file on disk.</summary>
    public string FilePath => library.PathOf(recording);

    private void Rebuild()
    {
        State = CallStates.Of(recording, library);
        // The three panels exclude each other: a finished summary wins, progress shows only while
        // transcribing or summarizing, and the offer shows otherwise unless the state is None.
        HasSummary = State == CallState.Summarized && recording.SummaryLong is not null;
        ShowsProgress = !HasSummary && State is CallState.Transcribing or CallState.Summarizing;
        ShowsOffer = !HasSummary && !ShowsProgress && State != CallState.None;

        Replace(Tags, recording.Tags);
        Replace(Points, recording.SummaryPoints ?? []);

        DecisionGroups.Clear();
        if (HasSummary && recording.SummaryDecisions is { Count: > 0 } decisions)
        {
            foreach (TopicGroup<Decision> group in TopicGroup.Grouping(decisions, decision => decision.Topic))
            {
                DecisionGroups.Add(new DecisionGroupModel(Upper(group.Topic), [.. group.Entries.Select(entry => DecisionRow(entry.item))]));
            }
        }

        RebuildActions();
        RebuildSuggestions();

        ChangedAll(
            nameof(Recording), nameof(TitlePrompt), nameof(ChannelLine), nameof(When), nameof(Duration), nameof(State),
            nameof(IsProcessing), nameof(IsPlayable), nameof(HasSummary), nameof(ShowsOffer), nameof(ShowsProgress),
            nameof(SummaryText), nameof(HasPoints), nameof(SummaryError), nameof(HasSummaryError), nameof(CanRedo),
            nameof(HasDecisions), nameof(ProgressTitle), nameof(ProgressDetail),
            nameof(OfferTitle), nameof(OfferDetail), nameof(OfferButton), nameof(OfferError), nameof(HasOfferError),
            nameof(TranscribeMenuTitle), nameof(SummarizeMenuTitle), nameof(CanTranscribe), nameof(CanSummarize),
            nameof(CanExport), nameof(FilePath));
    }

    private static string? Upper(string? topic) => topic?.ToUpper(CultureInfo.CurrentCulture);

    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        List<T> list = items.ToList();
        // An unchanged list is left alone, so the view does not lose its items and selection on
        // every rebuild.
        if (collection.SequenceEqual(list)) return;
        collection.Clear();
        foreach (T item in list) collection.Add(item);
    }

    /// <summary>A decision, with who suggested it and who agreed to it.</summary>
    private static DecisionRowModel DecisionRow(Decision decision)
    {
        var attribution = new List<OwnerNoteModel>();
        // The marker is passed as the argument so the translated pattern carries it where the
        // owner's name goes. OwnerNote splits the pattern there.
        if (decision.ProposedBy is { } proposed) attribution.Add(OwnerNote(L.T("Suggested by {0}", "\u0001"), proposed));
        if (decision.AgreedBy is { } agreed) attribution.Add(OwnerNote(L.T("Agreed by {0}", "\u0001"), agreed));
        return new DecisionRowModel(decision.Text, decision.Comment, attribution, decision.AtSeconds);
    }

    /// <summary>A translated pattern split where the owner goes, with the owner's label and ink in between.</summary>
    private static OwnerNoteModel OwnerNote(string pattern, Owner owner)
    {
        // This splits at the first marker only. A pattern without one puts all its text before the
        // owner's label and leaves nothing after it.
        string[] parts = pattern.Split('\u0001', 2);
        return new OwnerNoteModel(parts[0], owner.Label(), parts.Length > 1 ? parts[1] : "", Ink(owner));
    }

    private static string Ink(Owner? owner) => owner switch
    {
        Owner.You => "You",
        Owner.Them => "Them",
        _ => "Ink"
    };

    /// <summary>
    /// The actions shown now, numbered as they are stored. Every reader takes the
    /// action by this number rather than by the line it was shown on, so filtering
    /// cannot change which action a tick answers to.
    /// </summary>
    private IEnumerable<(int index, ActionItem item)> ShownActions()
    {
        ValueList<ActionItem> items = recording.SummaryActions ?? [];
        // The filter only applies while the actions are split. A filter left over from an earlier
        // split never hides actions.
        int filter = ActionsAreSplit ? actionFilter : 0;
        // Positions are taken before filtering, so each index is the action's stored position.
        return items.Select((item, index) => (index, item)).Where(entry => Includes(filter, entry.item));
    }

    private static bool Includes(int filter, ActionItem action) => filter switch
    {
        1 => action.Owner is Owner.You or Owner.Both,
        2 => action.Owner is Owner.Them or Owner.Both,
        _ => true
    };

    /// <summary>
    /// When an action is due: its own wording when it has one, else its date as a
    /// short day.
    /// </summary>
    private static string? DueOf(ActionItem action)
    {
        // A worded due date wins over the stored date.
        if (action.Due is not null) return action.Due;
        DateTimeOffset? day = action.DueDate is { } date ? Agreement.Date(date) : null;
        return day is { } when ? LocalCalendar.Current.WallClock(when).ToString("ddd, d MMM", CultureInfo.CurrentCulture) : null;
    }

    private void RebuildActions()
    {
        // Without a shown summary there are no action rows, and the done count reads "0 of 0".
        ValueList<ActionItem> items = HasSummary ? recording.SummaryActions ?? [] : [];
        // Actions count as split only when both You and Them own at least one. Team or unowned
        // actions alone do not split them.
        ActionsAreSplit = items.Any(action => action.Owner == Owner.You) && items.Any(action => action.Owner == Owner.Them);
        int filter = ActionsAreSplit ? actionFilter : 0;
        ActionsDone = L.T("{0} of {1} done", items.Count(action => action.Done), items.Count);

        ActionGroups.Clear();
        foreach (TopicGroup<ActionItem> group in TopicGroup.Grouping(items, action => action.Topic, action => Includes(filter, action)))
        {
            ActionGroups.Add(new ActionGroupModel(Upper(group.Topic), [.. group.Entries.Select(entry => new ActionRowModel(
                entry.index, entry.item.Text, entry.item.Done, entry.item.Owner?.Label(), Ink(entry.item.Owner), DueOf(entry.item), entry.item.AtSeconds))]));
        }
        ChangedAll(nameof(HasActions), nameof(ActionsAreSplit), nameof(ActionsDone),
            nameof(ShowsAllActions), nameof(ShowsYourActions), nameof(ShowsTheirActions));
    }

    // ------------------------------------------------------------------
    // Tags
    // ------------------------------------------------------------------
    public ObservableCollection<string> Tags { get; } = new();
    public ObservableCollection<string> TagSuggestions { get; } = new();
    public bool AddingTag
    {
        get => addingTag;
        set
        {
            // Only opening the box resets it. Suggestions are rebuilt explicitly because setting
            // an already empty NewTag raises nothing.
            if (!Set(ref addingTag, value) || !value) return;
            NewTag = "";
            RebuildSuggestions();
        }
    }

    public string NewTag
    {
        get => newTag;
        set
        {
            if (!Set(ref newTag, value ?? "")) return;
            RebuildSuggestions();
        }
    }

    public void AddTag(string tag)
    {
        library.AddTag(tag, recording);
        AddingTag = false;
    }

    public void RemoveTag(string tag) => library.RemoveTag(tag, recording);

    /// <summary>Up to eight of the library's tags this call lacks, narrowed by what is typed.</summary>
    private void RebuildSuggestions()
    {
        string typed = newTag.Trim();
        // Tags the call already has are skipped. Matching ignores case in the current culture, and
        // the library's own order decides which eight are offered.
        Replace(TagSuggestions, library.AllTags
            .Where(tag => !recording.Tags.Contains(tag) && (typed.Length == 0 || tag.Contains(typed, StringComparison.CurrentCultureIgnoreCase)))
            .Take(8));
    }

    // ------------------------------------------------------------------
    // Speakers
    // ------------------------------------------------------------------
    public void SetSpeakerName(int number, string name) => library.SetSpeakerName(name, number, recording);

    // ------------------------------------------------------------------
    // The outcome
    //
    // What the call agreed, each with when it is and any error from adding it
    // to a calendar.
    // ------------------------------------------------------------------
    public ObservableCollection<AgreementRowModel> Agreements { get; } = new();
    public bool HasAgreements => Agreements.Count > 0;

    private void LoadAgreements()
    {
        Agreements.Clear();
        foreach (Agreement agreement in library.Agreements(recording))
        {
            string mark = agreement.Kind switch
            {
                AgreementKind.Meeting => Glyph.Person,
                AgreementKind.Deadline => Glyph.Clock,
                _ => Glyph.Bell
            };
            string? error = agreement.Id is { } id ? library.AgreementErrors.GetValueOrDefault(id) : null;
            Agreements.Add(new AgreementRowModel(agreement, mark, WhenOf(agreement), error));
        }
        Changed(nameof(HasAgreements));
    }

    private static string WhenOf(Agreement agreement)
    {
        // Without a start time, the agreement's day text is shown as it is.
        if (agreement.Start is not { } start) return agreement.Day;
        DateTime local = LocalCalendar.Current.WallClock(start);
        var parts = new List<string> { local.ToString("ddd, d MMM yyyy", CultureInfo.CurrentCulture) };
        if (!agreement.IsAllDay)
        {
            parts.Add(DateText.ShortTime(start));
            // A missing duration counts as 30 minutes. MinutesText takes seconds, so 45 minutes is
            // passed as 2700.
            parts.Add(Recording.MinutesText((agreement.DurationMinutes ?? Agreement.DefaultMinutes) * 60));
        }
        if (agreement.Owner is { } owner) parts.Add(owner.Label());
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Add an agreement, as edited, to a calendar.
    /// </summary>
    public void AddToCalendar(Agreement edited, CalendarDestination destination) => library.AddToCalendar(edited, recording, destination);

    public void Dismiss(AgreementRowModel row) => library.Dismiss(row.Agreement);

    // ------------------------------------------------------------------
    // Playback — the transcript slider
    //
    // The segment being read is marked while the audio runs and the view
    // follows it until the user scrolls away; following again brings it back.
    // ------------------------------------------------------------------
    public void Play(double time)
    {
        // Following is turned on before playback starts, so the first spoken line scrolls into
        // view.
        following = true;
        PlayFrom?.Invoke(time);
        Changed("ShowsFollowButton");
    }

    public void Playback(double time, bool playing)
    {
        // When playback starts, following resumes and the view jumps to the line last marked.
        if (playing != isPlaying)
        {
            isPlaying = playing;
            if (playing)
            {
                following = true;
                Scroll(spoken, false);
            }
        }
        // When stopped at time zero, no line is marked.
        int? line = time > 0 || playing ? TranscriptSearch.SpokenSegment(time, segments) : null;
        if (line != spoken)
        {
            // The index bound guards against a mark that outlived a reload with fewer rows.
            if (spoken is { } earlier && earlier < Segments.Count) Segments[earlier].IsSpoken = false;
            spoken = line;
            if (line is { } now && now < Segments.Count) Segments[now].IsSpoken = true;
            // The view moves only while following and playing. A user who scrolled away keeps
            // their place.
            if (following && isPlaying) Scroll(line, false);
        }
        Changed("ShowsFollowButton");
    }

    /// <summary>Follow is offered while playing and the view has been scrolled away from the spoken line.</summary>
    public bool ShowsFollowButton => isPlaying && !following;

    public void UserScrolled()
    {
        // Scrolling while stopped, or while already not following, changes nothing.
        if (!isPlaying || !following) return;
        following = false;
        Changed("ShowsFollowButton");
    }

    public void Follow()
    {
        following = true;
        Scroll(spoken, false);
        Changed("ShowsFollowButton");
    }

    /// <summary>Bring a line into view. Only ever the view: nothing is selected, let alone played.</summary>
    private void Reveal()
    {
        // Following is turned off so playback does not pull the view away from the match. The
        // match is centred, and playback is not affected.
        following = false;
        Scroll(matches[current].Segment, true);
        Changed("ShowsFollowButton");
    }

    private void Scroll(int? line, bool center)
    {
        if (line is { } to) ScrollToSegment?.Invoke(to, center);
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------
    public void RunOffer()
    {
        if (OffersFree)
        {
            // The free offer only raises the trial prompt here and starts nothing.
            library.TrialPrompt = new TrialPrompt(recording.Id, false);
            return;
        }
        if (OfferIsOff)
        {
            owner.OpenSettings(SettingsTab.AI);
            return;
        }
        if (HasTranscriptDone) owner.Summarize(recording);
        else owner.Transcribe(recording, summarizeAfter: true);
    }

    public void Redo() => owner.Summarize(recording);

    public void Save()
    {
        // Stopping here keeps a pending tick from saving a second time.
        saveTimer.Stop();
        // This reads the library's current copy rather than the cached recording, so changes made
        // elsewhere since the last Update are kept. If the call is no longer listed, nothing is
        // saved.
        Recording? current = library.Recordings.FirstOrDefault(listed => listed.Id == recording.Id);
        if (current is null) return;
        Recording edited = current;
        string heading = title.Trim();
        // The title is written only when it differs from the heading last shown. An empty title,
        // or one equal to the prompt (summary topic, else channel), is stored as null so the
        // heading falls back to that prompt.
        if (heading != shownTitle)
            edited = edited with { Title = heading.Length == 0 || heading == (current.SummaryTopic ?? current.ChannelName) ? null : heading };
        // Notes are kept as typed, untrimmed. Only a completely empty field is stored as null.
        edited = edited with { Notes = notes.Length == 0 ? null : notes };
        // The record comparison means an untouched title and unchanged notes cause no library
        // write.
        if (edited != current)
        {
            library.Save(edited);
            // After a save, the typed heading counts as what the library shows, so the next Update
            // still sees the title as untouched and can replace it.
            shownTitle = heading.Length == 0 ? current.Heading : heading;
        }
    }

    public void Close()
    {
        // Close flushes any edit still waiting on the timer.
        Save();
        saveTimer.Stop();
    }

    private void SaveSoon()
    {
        saveTimer.Stop();
        saveTimer.Start();
    }

    /// <summary>
    /// Take a changed recording: a new heading replaces the typed title only while
    /// it is untouched, and the transcript is read again when it or its speakers changed.
    /// </summary>
    public void Update(Recording updated)
    {
        // This must be compared before the field is overwritten on the next line.
        bool headingChanged = updated.Heading != recording.Heading;
        recording = updated;
        // An outside change replaces the title only while it still matches the last shown heading.
        // A title being edited is never overwritten.
        if (headingChanged && title == shownTitle)
        {
            title = updated.Heading;
            shownTitle = updated.Heading;
            Changed(nameof(Title));
        }
        // A new transcript revision reloads both the rows and the agreements. Otherwise the rows
        // are rebuilt only when none are loaded or a speaker label differs, because rebuilding is
        // costly on long calls.
        if (library.TranscriptRevision != transcriptRevision)
        {
            transcriptRevision = library.TranscriptRevision;
            LoadSegments();
            LoadAgreements();
        }
        else if (Segments.Count == 0 || SpeakersChanged())
        {
            LoadSegments();
        }
        if (library.AgreementRevision != agreementRevision)
        {
            agreementRevision = library.AgreementRevision;
        }
        // This runs on every update, so agreement error text follows the library's error map.
        LoadAgreements();
        // Rebuild comes last so every derived flag and list reads the updated recording.
        Rebuild();
    }
}
