/*
 * Drives a library window: it keeps the list mode, selected day, calendar month, search text,
 * source and tag filter sets and selected call id. Whenever any of these change, it rebuilds
 * bindable collections and text properties from the LibraryStore. Store, account and AI change
 * events are merged by RefreshSoon into one dispatcher callback, which first runs FollowNewest and
 * then Refresh. Refresh is the shared rebuild path: it recomputes rows, calendar cells, filter
 * chips and the account panel in that order, syncs the detail pane to the selection, and raises
 * change notifications. Recorder property changes move the pane to and from the live view.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using PelvoDor.Core;
using Microsoft.Win32;

namespace PelvoDor.App;

/// <summary>Which tab the detail pane shows.</summary>
public enum DetailTab
{
    /// <summary>
    /// Each member matches one of the ShowsSummaryTab, ShowsTranscriptTab and ShowsNotesTab flags,
    /// so adding a tab needs a matching flag and a notification in the DetailTab setter.
    /// </summary>
    Summary,
    Transcript,
    Notes,
}

/// <summary>What the left column lists: one day, or every call at once.</summary>
public enum ListMode
{
    /// <summary>The calendar: one day and how to get around it.</summary>
    Day,

    /// <summary>Every call in the library, grouped by day.</summary>
    All,
}

/// <summary>
/// The window's world: the library, the calendar, the detail pane and the recorder.
/// Everything is computed here so the window is nothing but bindings.
/// </summary>
public sealed class LibraryViewModel : Observable
{
    /// <summary>
    /// A key's position in this array is its chip rank in SourceRank, so reordering it reorders the
    /// source chips; keys not listed here rank after every listed one.
    /// </summary>
    private static readonly string[] SourceOrder =
        { "Phone", "FaceTime", "WhatsApp", "Viber", "Telegram", "Signal", "Zoom", "Meet", "Teams", "Slack" };

    /// <summary>
    /// The store is the source of every list, count and chip; rows and chips are never cached
    /// across refreshes.
    /// </summary>
    private readonly LibraryStore library;
    private readonly WindowsShell shell = new();
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// Source keys the user has toggled on. An empty set means no source filtering, and Focus and
    /// ClearFilters empty it.
    /// </summary>
    private readonly HashSet<string> sourceFilter = new();
    /// <summary>
    /// Tag names toggled on, with the same empty-means-off rule; ShowCallsTagged replaces the whole
    /// set with a single tag.
    /// </summary>
    private readonly HashSet<string> tagFilter = new();
    private string searchText = "";
    /// <summary>
    /// First day of the month the calendar shows. ShiftMonth moves it without touching selectedDay,
    /// so the grid can show a month other than the listed day's.
    /// </summary>
    private DateOnly calendarMonth = ArchiveCalendar.StartOfMonth(DateOnly.FromDateTime(DateTime.Now));
    private DateOnly selectedDay = DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// Id of the selected call, or null. Internal methods write this field directly and then
    /// Refresh announces Selection, so they bypass the Selection setter.
    /// </summary>
    private long? selection;
    private ListMode listMode;
    private bool showingLive;
    private DetailTab detailTab;
    private CallDetailViewModel? detail;
    /// <summary>
    /// Deadline for jumping to the next call that reaches the top of the library. RecordingChanged
    /// sets it to 60 seconds after a live call ends, and FollowNewest clears it the first time the
    /// top id changes.
    /// </summary>
    private DateTimeOffset? followNewestUntil;
    /// <summary>
    /// Id of the first recording as last seen, which FollowNewest compares against to notice a new
    /// arrival.
    /// </summary>
    private long? newest;
    /// <summary>
    /// True while a RefreshSoon callback is queued, so a burst of change events before the
    /// dispatcher runs produces one refresh.
    /// </summary>
    private bool refreshPending;

    public LibraryViewModel(LibraryStore library, RecorderModel recorder, Dispatcher dispatcher)
    {
        this.library = library;
        this.dispatcher = dispatcher;
        Recorder = recorder;
        library.Changed += RefreshSoon;
        library.Account.Changed += RefreshSoon;
        library.AI.Changed += RefreshSoon;
        // Only IsRecording changes the pane and the devices hint; Elapsed and CurrentCall raise
        // just the two live text properties, so a ticking timer doesn't rebuild the lists.
        recorder.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(RecorderModel.IsRecording))
            {
                RecordingChanged();
                Changed(nameof(DevicesHint));
            }
            if (change.PropertyName is "Elapsed" or nameof(RecorderModel.CurrentCall))
                ChangedAll(new[] { nameof(LiveTitle), nameof(LiveStatus) });
        };
        // The constructor records the current top id first, so recordings that already exist are
        // never treated as newly arrived by FollowNewest.
        newest = library.Recordings.FirstOrDefault()?.Id;
        // This first Select also runs the first Refresh, which fills rows, calendar, chips and the
        // account panel.
        ShowLatestDay();
    }

    public RecorderModel Recorder { get; }

    public string DevicesHint => !Recorder.IsRecording
        ? L.T("Choose your microphone and the other side")
        : L.T("Inputs can be changed after this recording");

    public LibraryStore Library => library;

    public TrialPrompt? TrialPrompt => library.TrialPrompt;

    /// <summary>Opens Settings on the given tab; the window wires this to its own tab switch.</summary>
    public Action<SettingsTab> OpenSettings { get; set; } = _ => { };

    /// <summary>Told just before a call goes to the Recycle Bin.</summary>
    public Action<Recording>? WillTrash { get; set; }

    public ObservableCollection<ListRow> Rows { get; } = new();
    public ObservableCollection<DayCellModel> Days { get; } = new();
    public ObservableCollection<FilterChipModel> SourceChips { get; } = new();
    public ObservableCollection<FilterChipModel> TagChips { get; } = new();
    public IReadOnlyList<string> WeekdaySymbols { get; } = ArchiveCalendar.WeekdaySymbols();

    /// <summary>
    /// Null is stored as empty text. The lists rebuild only when Set reports a real change.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            if (Set(ref searchText, value ?? "", nameof(SearchText)))
                Refresh();
        }
    }

    /// <summary>
    /// Text made only of spaces counts as no search, and RebuildRows passes the trimmed text to the
    /// store.
    /// </summary>
    public bool IsSearching => SearchText.Trim().Length > 0;
    public bool IsNotSearching => !IsSearching;

    /// <summary>
    /// A non-null id leaves the live view, while setting null keeps whatever ShowingLive was;
    /// either way the detail pane is synced at once.
    /// </summary>
    public long? Selection
    {
        get => selection;
        set
        {
            if (selection == value)
                return;
            selection = value;
            if (value.HasValue)
                ShowingLive = false;
            Changed(nameof(Selection));
            ShowSelection();
        }
    }

    public ListMode ListMode => listMode;

    /// <summary>
    /// ShowsDay and ShowsAll are written by a pair of toggles: false is ignored, and the other
    /// toggle's true does the switch. Returning to Day mode re-picks the first call of selectedDay.
    /// </summary>
    public bool ShowsDay
    {
        get => listMode == ListMode.Day;
        set
        {
            if (value)
                Select(selectedDay);
        }
    }

    public bool ShowsAll
    {
        get => listMode == ListMode.All;
        set
        {
            if (value)
                ShowAll();
        }
    }

    /// <summary>
    /// A real change resyncs the detail pane and the three pane flags, which depend on ShowingLive
    /// together with the recorder state.
    /// </summary>
    public bool ShowingLive
    {
        get => showingLive;
        set
        {
            if (!Set(ref showingLive, value, nameof(ShowingLive)))
                return;
            ShowSelection();
            ChangedAll(new[] { nameof(ShowsLiveView), nameof(ShowsDetail), nameof(ShowsNoSelection) });
        }
    }

    public DetailTab DetailTab
    {
        get => detailTab;
        set
        {
            if (Set(ref detailTab, value, nameof(DetailTab)))
                ChangedAll(new[] { nameof(ShowsSummaryTab), nameof(ShowsTranscriptTab), nameof(ShowsNotesTab) });
        }
    }

    /// <summary>
    /// Like the list-mode toggles, only true acts, and DetailTab's setter raises all three flags.
    /// </summary>
    public bool ShowsSummaryTab
    {
        get => detailTab == DetailTab.Summary;
        set
        {
            if (value)
                DetailTab = DetailTab.Summary;
        }
    }

    public bool ShowsTranscriptTab
    {
        get => detailTab == DetailTab.Transcript;
        set
        {
            if (value)
                DetailTab = DetailTab.Transcript;
        }
    }

    public bool ShowsNotesTab
    {
        get => detailTab == DetailTab.Notes;
        set
        {
            if (value)
                DetailTab = DetailTab.Notes;
        }
    }

    /// <summary>
    /// Replacing the pane closes the previous view model before dropping it, and assigning the same
    /// instance does nothing.
    /// </summary>
    public CallDetailViewModel? Detail
    {
        get => detail;
        private set
        {
            if (ReferenceEquals(detail, value))
                return;
            detail?.Close();
            detail = value;
            Changed(nameof(Detail));
            ChangedAll(new[] { nameof(ShowsLiveView), nameof(ShowsDetail), nameof(ShowsNoSelection) });
        }
    }

    /// <summary>
    /// The live view needs both the flag and an active recording; outside it, exactly one of
    /// ShowsDetail and ShowsNoSelection is true, chosen by whether Detail is null.
    /// </summary>
    public bool ShowsLiveView => ShowingLive && Recorder.IsRecording;
    public bool ShowsDetail => !ShowsLiveView && Detail != null;
    public bool ShowsNoSelection => !ShowsLiveView && Detail == null;

    public bool IsFiltering => sourceFilter.Count > 0 || tagFilter.Count > 0;
    public bool HasSources => SourceChips.Count > 0;
    public bool HasNoSources => !HasSources;
    public bool HasTags => TagChips.Count > 0;

    public string MonthName => calendarMonth.ToString("MMMM", CultureInfo.CurrentCulture);
    public string MonthYear => calendarMonth.ToString("yyyy", CultureInfo.CurrentCulture);

    /// <summary>Opens the trial's prompt when the trial asks for one, otherwise Settings › AI.</summary>
    public void OpenAccount()
    {
        // An active trial whose status asks for a prompt takes priority over opening Settings.
        if (library.TrialStatus is { OpensPrompt: true })
            library.TrialPrompt = new TrialPrompt(null, false);
        else
            OpenSettings(SettingsTab.AI);
    }

    /// <summary>
    /// Recomputes the account badge and panel from the trial status, the chosen AI service and the
    /// account. The credit-bar fields are reset first, so any case that doesn't set them leaves the
    /// bar hidden and without help text.
    /// </summary>
    private void RebuildAccount()
    {
        LanvovexAccount account = library.Account;
        AIService service = library.AI.Service;
        TrialStatus? status = library.TrialStatus;
        AccountHelp = status?.Detail ?? L.T("Transcription & AI settings");
        AccountWraps = status != null;
        // The letter shows only for the Lanvovex service with a signed-in account whose e-mail
        // isn't empty. Otherwise it is empty, and the badge falls back to the server or sparkle
        // icon.
        BadgeLetter = service == AIService.Lanvovex && account.State is AccountState.SignedIn { Email.Length: > 0 } signedIn
            ? signedIn.Email[..1].ToUpperInvariant()
            : "";
        ShowsCreditBar = false;
        AccountDetailIsLink = false;
        CreditHelp = null;

        // Case order decides the panel: any trial status wins whatever the service is. For that
        // service the next checks are a signed-in account with a balance, then signed in, then not
        // signed in. Own shows the server, and every other service, such as Off, falls to the
        // default.
        switch (status, service)
        {
            case ({ } trial, _):
                AccountTitle = trial.Title;
                AccountDetail = trial.Detail;
                AccountDetailIsLink = true;
                break;
            case (null, AIService.Lanvovex) when account.IsSignedIn && account.Balance is { } balance:
                AccountTitle = L.T("Free credit today");
                AccountDetail = ""; // The balance bar carries the number.
                ShowsCreditBar = true;
                // A DailyFree of zero gives 0 instead of dividing. The clamp keeps the bar within
                // 0 to 1 even when Free exceeds the daily amount.
                CreditFraction = balance.DailyFree > 0
                    ? Math.Clamp(balance.Free / balance.DailyFree, 0, 1)
                    : 0;
                CreditHelp = CreditHelpFor(balance);
                break;
            case (null, AIService.Lanvovex) when account.IsSignedIn:
                AccountTitle = "Lanvovex";
                AccountDetail = L.T("Signed in");
                break;
            case (null, AIService.Lanvovex):
                AccountTitle = L.T("Not signed in");
                AccountDetail = L.T("Sign in for transcripts");
                AccountDetailIsLink = true;
                break;
            case (null, AIService.Own):
                AccountTitle = AIServiceExtensions.Label(AIService.Own);
                string server = library.AI.Transcription.Server;
                // An absolute address shows only its host name; a relative or unparsable value, or
                // one with an empty host, is shown as typed.
                AccountDetail = Uri.TryCreate(server, UriKind.Absolute, out Uri? uri) && uri.Host.Length > 0 ? uri.Host : server;
                break;
            default:
                AccountTitle = L.T("Transcripts off");
                AccountDetail = L.T("Set up");
                AccountDetailIsLink = true;
                break;
        }

        // Every account property is announced together, since any of them may have changed in a
        // single pass.
        ChangedAll(new[] { nameof(BadgeLetter), nameof(BadgeIsServer), nameof(BadgeIsSparkle), nameof(BadgeIsLetter),
            nameof(AccountTitle), nameof(AccountDetail), nameof(AccountDetailIsLink), nameof(AccountWraps), nameof(AccountHelp),
            nameof(ShowsCreditBar), nameof(CreditFraction), nameof(CreditHelp), nameof(TranscriptsAreOff) });
    }

    /// <summary>The first letter of the signed-in account's e-mail, or empty.</summary>
    public string BadgeLetter { get; private set; } = "";

    public string AccountTitle { get; private set; } = "";
    public string AccountDetail { get; private set; } = "";
    public string AccountHelp { get; private set; } = "";

    /// <summary>The button shows a letter for a signed-in account.</summary>
    public bool BadgeIsLetter => BadgeLetter.Length > 0;

    /// <summary>
    /// With no letter, the server icon goes with the Own service and the sparkle with anything
    /// else, so exactly one of the three badge flags is true.
    /// </summary>
    public bool BadgeIsServer => !BadgeIsLetter && library.AI.Service == AIService.Own;
    public bool BadgeIsSparkle => !BadgeIsLetter && !BadgeIsServer;

    /// <summary>The second line reads as a link, which is what it is when it's where the next click goes.</summary>
    public bool AccountDetailIsLink { get; private set; }

    public bool AccountWraps { get; private set; }

    public bool ShowsCreditBar { get; private set; }

    public double CreditFraction { get; private set; }

    public string? CreditHelp { get; private set; }

    /// <summary>The balance in words: free credit left today, and any referral credit.</summary>
    public static string CreditHelpFor(AccountBalance balance)
    {
        // The referral part is added only when referral credit is above zero.
        string left = LanvovexAccount.Credit(balance.Free);

        return balance.Referral > 0
            ? L.T("{0} of {1} free credit left today, plus {2} referral credit",
                left, LanvovexAccount.Credit(balance.DailyFree), LanvovexAccount.Credit(balance.Referral))
            : L.T("{0} of {1} free credit left today", left, LanvovexAccount.Credit(balance.DailyFree));
    }

    public bool TranscriptsAreOff => library.AI.Service == AIService.Off;

    public string ListTitle { get; private set; } = "";
    public string ListSubtitle { get; private set; } = "";
    public bool ListIsEmpty { get; private set; }
    public string EmptyTitle { get; private set; } = "";
    public string EmptyDetail { get; private set; } = "";

    /// <summary>
    /// The live card appears only while recording and not searching, and in Day mode only when the
    /// selected day is today.
    /// </summary>
    public bool ShowsLiveCard => Recorder.IsRecording && !IsSearching
        && (listMode == ListMode.All || selectedDay == DateOnly.FromDateTime(DateTime.Now));
    public string LiveTitle => Recording.ChannelNameFor(Recorder.CurrentCall?.Label);
    public string LiveStatus => L.T("Recording · {0}", Recorder.ElapsedText);

    /// <summary>
    /// When transcripts are on, the wording depends on auto-processing and on whether the store
    /// transcribes new calls by itself; both must hold for the automatic message.
    /// </summary>
    public string LiveFootnote => library.AI.Service != AIService.Off
        ? library.AI.AutoProcess && library.TranscribesNewCallsByItself
            ? L.T("Transcript, summary and tags are added automatically after you stop.")
            : L.T("Transcribe it from the call once you stop.")
        : L.T("Audio only. Turn on transcripts in Settings › Transcription & AI.");

    public string LiveHeadline => Recorder.AutoStarted
        ? L.T("Recording · started automatically")
        : L.T("Recording · started by hand");

    public string LiveHint => Recorder.AutoStarted
        ? L.T("{0} · stops by itself when the call ends", Recording.ChannelNameFor(Recorder.CurrentCall?.Label))
        : L.T("Press Stop or Ctrl+R when you're done");

    /// <summary>
    /// Both lists are recomputed on every read, so methods that read them several times in one pass
    /// filter the library each time.
    /// </summary>
    public IReadOnlyList<Recording> FilteredRecordings => LibraryQueries.Filtered(library.Recordings, sourceFilter, tagFilter);

    public IReadOnlyList<Recording> ListedRecordings => listMode == ListMode.Day
        ? LibraryQueries.OnDay(FilteredRecordings, selectedDay)
        : FilteredRecordings;

    public bool LiveIsSelected => ShowingLive;

    /// <summary>
    /// Moves to Day mode, points the calendar at the day's month and selects the day's first call,
    /// or none. listMode and selectedDay must be set before ListedRecordings is read, because it
    /// depends on both.
    /// </summary>
    public void Select(DateOnly day)
    {
        listMode = ListMode.Day;
        selectedDay = day;
        calendarMonth = ArchiveCalendar.StartOfMonth(day);
        selection = ListedRecordings.FirstOrDefault()?.Id;
        Refresh();
    }

    public void SelectToday() => Select(DateOnly.FromDateTime(DateTime.Now));

    /// <summary>
    /// The current selection survives the switch when it still passes the filters; otherwise the
    /// first filtered call is selected, or none.
    /// </summary>
    public void ShowAll()
    {
        listMode = ListMode.All;
        IReadOnlyList<Recording> recordings = FilteredRecordings;
        if (selection is null || !recordings.Any(recording => recording.Id == selection))
            selection = recordings.FirstOrDefault()?.Id;
        Refresh();
    }

    /// <summary>
    /// The store picks the day from the recordings and the current time, and Select then lists it.
    /// </summary>
    public void ShowLatestDay() => Select(LibraryQueries.LatestDay(library.Recordings, DateTimeOffset.Now));

    public void ClearFilters()
    {
        sourceFilter.Clear();
        tagFilter.Clear();
        Refresh();
    }

    /// <summary>
    /// Remove returns false when the key is absent, in which case it is added, so each call flips
    /// the chip's state.
    /// </summary>
    public void Toggle(FilterChipModel chip)
    {
        HashSet<string> filter = chip.IsTag ? tagFilter : sourceFilter;
        if (!filter.Remove(chip.Key))
            filter.Add(chip.Key);
        Refresh();
    }

    /// <summary>
    /// The source filter is kept while the tag filter becomes exactly this one tag, and the list
    /// switches to every call.
    /// </summary>
    public void ShowCallsTagged(string tag)
    {
        tagFilter.Clear();
        tagFilter.Add(tag);
        ShowAll();
    }

    /// <summary>
    /// Only the calendar grid moves; the listed day and the selection stay as they are.
    /// </summary>
    public void ShiftMonth(int by)
    {
        calendarMonth = ArchiveCalendar.ShiftingMonth(calendarMonth, by);
        Refresh();
    }

    /// <summary>
    /// Shows a call from the library, clearing the filters first when they would hide it.
    /// </summary>
    public void Focus(long id)
    {
        // An id that is not in the library is ignored.
        Recording? recording = library.Recordings.FirstOrDefault(listed => listed.Id == id);
        if (recording is null)
            return;
        bool inList = LibraryQueries.PassesFilters(recording, sourceFilter, tagFilter);
        // When the call fails the filters, both filter sets are cleared entirely rather than only
        // the part that hid it.
        if (!inList)
        {
            sourceFilter.Clear();
            tagFilter.Clear();
        }
        DateOnly day = DayText.Day(recording.StartedAt);
        // In All mode the list already holds the call's day, so only the calendar month follows
        // it.
        if (listMode == ListMode.Day)
            selectedDay = day;
        calendarMonth = ArchiveCalendar.StartOfMonth(day);
        selection = id;
        ShowingLive = false;
        Refresh();
    }

    public void Choose(CallRowModel row)
    {
        // The Selection setter leaves the live view only for a non-null id; the explicit
        // assignment on the next line covers the rest before the highlights are updated.
        Selection = row.Id;
        ShowingLive = false;
        MarkSelection();
    }

    public void ShowLive()
    {
        ShowingLive = true;
        MarkSelection();
    }

    public void Move(int by)
    {
        // Day headers are skipped, so stepping moves between calls only.
        List<CallRowModel> rows = Rows.OfType<CallRowModel>().ToList();
        if (rows.Count == 0)
            return;
        int index = rows.FindIndex(row => row.Id == selection);
        // With no call selected, the first row is chosen whatever the direction; otherwise the
        // step stops at either end. For example, with three rows and the last selected, a step of
        // +1 stays on the last row.
        int target = index < 0 ? 0 : Math.Clamp(index + by, 0, rows.Count - 1);
        Choose(rows[target]);
    }

    public void Play(Recording recording) => shell.OpenFile(library.PathOf(recording));

    public void Reveal(Recording recording) => WindowsShell.Reveal(library.PathOf(recording));

    /// <summary>Starts the transcription.</summary>
    public void Transcribe(Recording recording, bool? summarizeAfter = null) => library.TranscribeAsync(recording, summarizeAfter);

    /// <summary>Summarizes a transcript that already exists.</summary>
    public void Summarize(Recording recording) => library.SummarizeAsync(recording);

    /// <summary>
    /// The transcript is copied as plain text.
    /// </summary>
    public void CopyTranscript(Recording recording) => Clipboard.SetText(library.TranscriptExport(recording).Render(TranscriptFormat.Text));

    /// <summary>
    /// The dialog offers only the chosen format's extension. Cancelling writes nothing, and I/O or
    /// access errors are shown as a warning while other exceptions propagate.
    /// </summary>
    public void ExportTranscript(Recording recording, TranscriptFormat format)
    {
        TranscriptExport export = library.TranscriptExport(recording);
        SaveFileDialog dialog = new()
        {
            FileName = export.SuggestedFileName(format),
            Filter = format.Title() + "|*." + format.FileExtension(),
            AddExtension = true,
        };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            File.WriteAllText(dialog.FileName, export.Render(format));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "PelvoDor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public void AskToDelete(Recording recording)
    {
        string when = DateText.LongDateShortTime(recording.StartedAt);
        // Cancel is the default button, so pressing Enter does not delete.
        MessageBoxResult answer = MessageBox.Show(
            L.T("The audio file from {0} moves to the Recycle Bin, where you can still get it back. Its transcript, summary and notes are deleted for good.", when),
            L.T("Delete “{0}”?", recording.Heading),
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        if (answer != MessageBoxResult.OK)
            return;
        // The selection moves to the call's neighbour in the current list before trashing, so the
        // pane shows that neighbour once the store's change triggers a refresh.
        if (recording.Id == selection)
            selection = LibraryQueries.NeighbourOf(recording, ListedRecordings)?.Id;
        // Listeners hear about the call before the store starts moving it.
        WillTrash?.Invoke(recording);
        library.TrashAsync(recording);
    }

    public void DeleteSelected()
    {
        // Only calls in the current list are searched, so a selected id that the list no longer
        // shows deletes nothing.
        Recording? recording = ListedRecordings.FirstOrDefault(candidate => candidate.Id == selection);
        if (recording != null)
            AskToDelete(recording);
    }

    /// <summary>
    /// Every store, account and AI event comes here; the flag is cleared inside the callback, so
    /// events arriving during the refresh queue another one.
    /// </summary>
    private void RefreshSoon()
    {
        if (refreshPending)
            return;
        refreshPending = true;
        dispatcher.BeginInvoke(new Action(() =>
        {
            refreshPending = false;
            FollowNewest();
            Refresh();
        }));
    }

    private void RecordingChanged()
    {
        // Starting a recording always switches to the live view; stopping only arms the follow
        // window when the user was watching the live view.
        if (Recorder.IsRecording)
            ShowingLive = true;
        else if (ShowingLive)
        {
            // The call just ended: its row is shown once it lands in the library.
            ShowingLive = false;
            followNewestUntil = DateTimeOffset.Now.AddSeconds(60);
        }
        ChangedAll(new[] { nameof(LiveHeadline), nameof(LiveHint), nameof(LiveFootnote), nameof(ShowsLiveView), nameof(ShowsDetail), nameof(ShowsNoSelection) });
        // Refresh runs here directly rather than through RefreshSoon, so the live card and pane
        // change at once.
        Refresh();
    }

    /// <summary>
    /// Any change of the top id consumes the armed window, even when the deadline has passed. For
    /// example, if the top goes from 41 to 42 within 60 seconds of the stop, call 42 is focused;
    /// after that time it is only recorded as newest.
    /// </summary>
    private void FollowNewest()
    {
        long? top = library.Recordings.FirstOrDefault()?.Id;
        if (top == newest)
            return;
        newest = top;
        if (followNewestUntil is { } until && top is long id)
        {
            followNewestUntil = null;
            if (DateTimeOffset.Now < until)
                Focus(id);
        }
    }

    /// <summary>
    /// Rows come first because ShowsLiveCard and the selection highlights feed their text.
    /// ShowSelection runs last so the pane matches the ids that were just listed.
    /// </summary>
    private void Refresh()
    {
        RebuildRows();
        RebuildCalendar();
        RebuildFilters();
        RebuildAccount();
        ShowSelection();
        ChangedAll(new[] { nameof(IsSearching), nameof(IsNotSearching), nameof(ShowsDay), nameof(ShowsAll), nameof(IsFiltering),
            nameof(HasSources), nameof(HasNoSources), nameof(HasTags), nameof(MonthName), nameof(MonthYear), nameof(ListTitle),
            nameof(ListSubtitle), nameof(ListIsEmpty), nameof(EmptyTitle), nameof(EmptyDetail), nameof(ShowsLiveCard),
            nameof(LiveFootnote), nameof(Selection), nameof(TrialPrompt) });
    }

    /// <summary>
    /// Searching ignores the Day and All modes: results come from the store's search with the same
    /// filters, and rows show their date.
    /// </summary>
    private void RebuildRows()
    {
        List<ListRow> rows = new();
        if (IsSearching)
        {
            foreach (SearchResult result in library.SearchResults(SearchText.Trim(), sourceFilter, tagFilter))
                rows.Add(Row(result.Recording, result.Snippet, true));
        }
        else
        {
            DateOnly? lastDay = null;
            foreach (Recording recording in ListedRecordings)
            {
                DateOnly day = DayText.Day(recording.StartedAt);
                // In All mode, a header is added each time a call's day differs from the row
                // before, so a day gets one header only while its calls sit together in the list
                // order.
                if (listMode == ListMode.All && day != lastDay)
                {
                    rows.Add(new DayHeaderRow(DayText.Title(day).ToUpper(CultureInfo.CurrentCulture)));
                    lastDay = day;
                }
                rows.Add(Row(recording, null, false));
            }
        }

        // The bound collections are cleared and refilled in place, since the window holds these
        // same instances.
        Rows.Clear();
        foreach (ListRow row in rows)
            Rows.Add(row);
        MarkSelection();

        // Counts and totals use call rows only, leaving out day headers.
        List<Recording> calls = rows.OfType<CallRowModel>().Select(row => row.Recording).ToList();
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);

        ListTitle = IsSearching ? L.T("Results")
            : listMode == ListMode.Day ? DayText.Title(selectedDay)
            : IsFiltering ? L.T("Filtered calls")
            : L.T("All calls");

        if (calls.Count == 0)
        {
            // An empty future day reads as upcoming, unless a search is running.
            ListSubtitle = listMode == ListMode.Day && selectedDay > today && !IsSearching
                ? L.T("Upcoming")
                : L.T("No calls");
        }
        else
        {
            // A call with no duration adds zero minutes.
            double duration = calls.Sum(recording => recording.Duration ?? 0);
            List<string> parts = new() { L.T("{0} calls", calls.Count), Recording.MinutesText(duration) };
            if (IsFiltering)
                parts.Add(L.T("filtered"));
            ListSubtitle = string.Join(" · ", parts);
        }

        // The list does not count as empty while the live card is on show.
        ListIsEmpty = calls.Count == 0 && !ShowsLiveCard;
        // The first matching condition wins: search, then filters, then All mode, then a future
        // day.
        EmptyTitle = IsSearching ? L.T("Nothing found")
            : IsFiltering ? L.T("No calls match these filters")
            : listMode == ListMode.All ? L.T("No calls yet")
            : selectedDay > today ? L.T("This day hasn’t happened yet")
            : L.T("No calls on this day");
        EmptyDetail = IsSearching ? L.T("Try other words, or clear the filters.")
            : IsFiltering ? L.T("Clear the filters or pick another day.")
            : listMode == ListMode.All ? L.T("Calls you record show up here.")
            : L.T("Days with calls have a dot in the calendar.");
    }

    /// <summary>
    /// The meta line reads as time and short duration, with the day and short month in front for
    /// search results. Search rows show the snippet in normal tone, while other rows show a line
    /// that follows the call's processing state.
    /// </summary>
    private CallRowModel Row(Recording recording, string? snippet, bool showsDate)
    {
        string time = DateText.ShortTime(recording.StartedAt);
        string meta = (showsDate ? DayText.DayAndShortMonth(recording.StartedAt) + ", " + time : time) + " · " + recording.DurationShort;
        if (snippet != null)
            return new CallRowModel(recording, meta, snippet, "Normal", snippet);

        (string line, string tone) = CallStates.Of(recording, library) switch
        {
            CallState.Processing => (L.T("Processing the recording…"), "Quiet"),
            CallState.Transcribing => (L.T("Transcribing… summary and tags will follow."), "Quiet"),
            CallState.Summarizing => (L.T("Summarizing…"), "Quiet"),
            CallState.Summarized => (recording.SummaryShort ?? "", "Normal"),
            CallState.Transcribed => (L.T("Transcript ready. No summary yet."), "Quiet"),
            CallState.Failed => (L.T("Transcription failed. Try again from the call."), "Error"),
            _ => (L.T("Not transcribed yet."), "Quiet"),
        };
        return new CallRowModel(recording, meta, line, tone, null);
    }

    private void MarkSelection()
    {
        // While the live view is shown, no call row is highlighted.
        foreach (CallRowModel row in Rows.OfType<CallRowModel>())
            row.IsSelected = !ShowingLive && row.Id == selection;
        Changed(nameof(LiveIsSelected));
    }

    private void RebuildCalendar()
    {
        // Counts come from the filtered recordings, not search results, so calendar dots follow
        // the filters only.
        IReadOnlyDictionary<DateOnly, int> counts = ArchiveCalendar.Counts(FilteredRecordings);
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);

        Days.Clear();
        foreach (ArchiveCalendar.Cell cell in ArchiveCalendar.Cells(calendarMonth))
        {
            // Days outside the month always show no calls.
            int count = cell.InMonth ? counts.GetValueOrDefault(cell.Date, 0) : 0;
            // The dot list holds at most three entries, so a day with five calls shows three dots.
            // A cell is marked selected only in Day mode and only inside the shown month.
            Days.Add(new DayCellModel(
                cell.Date,
                cell.Date.Day.ToString(CultureInfo.CurrentCulture),
                cell.InMonth,
                [.. Enumerable.Range(0, Math.Min(count, 3))],
                count > 0,
                cell.Date == today,
                cell.Date > today,
                cell.InMonth && listMode == ListMode.Day && cell.Date == selectedDay,
                cell.Date.ToString("d MMMM", CultureInfo.CurrentCulture) + ", " + ArchiveCalendar.CallsLabel(count)));
        }
    }

    private void RebuildFilters()
    {
        SourceChips.Clear();
        // Chips count the whole library, not the filtered list, so their numbers stay fixed while
        // filters are toggled.
        foreach (IGrouping<string, Recording> group in library.Recordings
                     .GroupBy(recording => recording.SourceKey)
                     .OrderBy(group => SourceRank(group.Key))
                     .ThenBy(group => group.Key, StringComparer.Ordinal))
        {
            SourceChips.Add(new FilterChipModel(group.Key, Recording.SourceTitle(group.Key),
                group.Count().ToString(CultureInfo.CurrentCulture), sourceFilter.Contains(group.Key), false));
        }

        TagChips.Clear();
        // Only the first 24 tags in the store's order get a chip; a tag set through
        // ShowCallsTagged still filters when it has no chip.
        foreach (string tag in library.AllTags.Take(24))
            TagChips.Add(new FilterChipModel(tag, tag, "", tagFilter.Contains(tag), true));
    }

    private void ShowSelection()
    {
        // An id that is no longer in the library, for example after a deletion, empties the pane.
        Recording? recording = selection is long id
            ? library.Recordings.FirstOrDefault(listed => listed.Id == id)
            : null;
        if (recording is null)
            Detail = null;
        else if (Detail is { } current && current.Id == recording.Id)
            current.Update(recording);
        else
            Detail = new CallDetailViewModel(this, recording, dispatcher);
        MarkSelection();
    }

    /// <summary>Where a source's chip goes: known apps in their order, unknown ones after, manual recordings last.</summary>
    internal static int SourceRank(string key)
    {
        // For example, "Phone" ranks 0 and "Zoom" 6, any unlisted key ranks 100, and "Manual"
        // ranks 999. Ties are then broken by ordinal key order.
        if (key == "Manual")
            return 999;
        int index = Array.IndexOf(SourceOrder, key);
        return index < 0 ? 100 : index;
    }
}
