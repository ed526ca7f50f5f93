using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Threading;
using PelvoDor.Audio;
using PelvoDor.Capture;
using PelvoDor.Core;
using Microsoft.Win32;

namespace PelvoDor.App;

/// <summary>State and behaviour for the recorder window: what to record and with which microphone,
/// the recording itself, watching for calls, and saving finished recordings to the library.</summary>
public sealed class RecorderModel : Observable, IAgentRecorder, IDisposable
{
    // ---- Desktop agent -------------------------------------------------------------------------

    /// <summary>Starts a recording at an AI agent's request, with the chosen source or
    /// <paramref name="source"/>, and tells the user it happened.</summary>
    public async Task<bool> StartForAgent(string client, string? source)
    {
        var wasRecording = IsRecording;
        // Null means the source chosen in the window.
        if (source == null)
        {
            await StartAsync();
        }
        else
        {
            await StartUsing(source);
        }

        // StartAsync reports a failure only through Message, and returns early while busy or
        // recording, so the result is whether IsRecording turned on during this call.
        var started = !wasRecording && IsRecording;
        if (started)
        {
            Notify(L.T("Recording started by an AI agent"), L.T("“{0}” started this recording.", client));
        }

        return started;
    }

    private void Notify(string title, string body) => Notifier.Notify(title, body, null);

    /// <summary>Records with <paramref name="usingSource"/>, without changing the app the window is
    /// set to. An app that was only listed for this recording is taken out of the list again.</summary>
    private async Task StartUsing(string usingSource)
    {
        var chosen = Source;
        // Checked before the setter runs, because the setter adds a missing source to Apps.
        var wasListed = Apps.Any(choice => SameSource(choice.Source, usingSource));
        Source = usingSource;
        try
        {
            await StartAsync();
        }
        finally
        {
            // Restored through the setter, which also writes the chosen source back over the
            // temporary one StartAsync saved. This happens even when StartAsync returned early.
            Source = chosen;
            // The entry the setter inserted is removed, unless it was listed before or is the
            // restored choice itself.
            if (!wasListed && !SameSource(chosen, usingSource))
            {
                var unused = Apps.FirstOrDefault(choice => SameSource(choice.Source, usingSource));
                if (unused != null)
                {
                    Apps.Remove(unused);
                }
            }
        }
    }

    /// <summary>How long no call has to be seen before an automatic recording is stopped and
    /// automatic recording is allowed again.</summary>
    private static readonly TimeSpan CallEndGrace = TimeSpan.FromSeconds(5);

    /// <summary>How much is kept after the moment a call was last seen when an automatic recording
    /// is trimmed to the call.</summary>
    private static readonly TimeSpan CallEndPadding = TimeSpan.FromSeconds(1);

    public AudioTest AudioTest
    {
        get;
        // IsTesting is derived from AudioTest, so it is announced along with it.
        private set { if (Set(ref field, value)) Changed(nameof(IsTesting)); }
    } = new AudioTest.Idle();

    /// <summary>Whether the test is measuring. Not <c>!(AudioTest is AudioTest.Idle)</c> –
    /// <see cref="AudioTest.Failed"/> also isn't, and a failed test must not disable itself.</summary>
    public bool IsTesting => AudioTest is AudioTest.Running;

    /// <summary>The test's result, and whether the whole system had to be recorded – null when the
    /// test didn't find that out.</summary>
    private sealed record TestHeard(AudioTest Result, bool? WholeSystem);

    /// <summary>Guards the test peaks, which the capture thread writes while the test reads them.</summary>
    private readonly Lock testGate = new();

    /// <summary>Plays the chime and records it with the chosen app's capture. If that heard nothing
    /// and isn't already the whole system, the whole system is recorded instead.</summary>
    private async Task<TestHeard> HearOwnSoundAsync(string? microphone, string path)
    {
        TonePlayer? chime = null;
        try
        {
            chime = new TonePlayer();
            chime.Start();
        }
        catch (Exception error) when (AudioFailure.Is(error))
        {
            // chime is still null here if its constructor threw.
            chime?.Dispose();
            log.Write($"audio test: no output ({Log.Describe(error)})");
            return new TestHeard(new AudioTest.Failed(L.T("The speakers couldn't be started.")), null);
        }

        try
        {
            var heardByAppCapture = await HearsChimeAsync(chime, microphone, path, wholeSystem: false);

            // The whole system is only tried when the app capture heard nothing and wasn't
            // already recording the whole system.
            var wholeSystem = engine.RecordsWholeSystem;
            if (heardByAppCapture || wholeSystem)
            {
                await Task.Delay(TestRemainder);
            }
            else
            {
                // Stopped and its file deleted, so the retry records into the same path from
                // scratch.
                engine.Stop();
                TryDelete(path);
                log.Write("audio test: per-app capture heard nothing, trying the whole system");
                heardByAppCapture = await HearsChimeAsync(chime, microphone, path, wholeSystem: true);
                wholeSystem = true;
                // The retry has already had its own lead-in and ChimeWait, so only the rest is
                // added. A plain test runs 0.5 + 2 + 2.5 = 5 s; a retried one runs 2.5 + 2.5 + 0.5
                // = 5.5 s.
                await Task.Delay(TestRemainder - ChimeWait);
            }

            // Stopped before the peaks are read, so no later level report changes them. The
            // finally stops again on the failure paths.
            engine.Stop();
            var (mic, app) = TestPeaks();
            log.Write(string.Create(CultureInfo.InvariantCulture,
                $"audio test: mic peak {mic:F3}, app peak {app:F3}{(wholeSystem ? ", whole system" : "")}"));
            // The microphone and app results are judged separately; one can pass while the other
            // fails.
            var result = new AudioTest.Done(mic > HeardMe, heardByAppCapture);
            // WholeSystem stays null when the chime wasn't heard, so a test that heard nothing
            // leaves the saved whole-system choice as it was.
            return new TestHeard(result, heardByAppCapture ? wholeSystem : null);
        }
        catch (Exception error) when (IsCaptureFailure(error))
        {
            log.Write($"audio test failed: {Log.Describe(error)}");
            // Access denied is reported as missing microphone permission; other failures show
            // their own message.
            var message = error is UnauthorizedAccessException
                ? L.T("No sound, allow Microphone")
                : error.Message;
            return new TestHeard(new AudioTest.Failed(message), null);
        }
        finally
        {
            engine.Stop();
            // Never null here, because a failed start returned above.
            chime.Dispose();
            TryDelete(path);
        }
    }

    /// <summary>How long the capture runs before the chime is played.</summary>
    private static readonly TimeSpan TestLeadIn = TimeSpan.FromSeconds(0.5);

    /// <summary>How long the chime is given to be heard after it's played.</summary>
    private static readonly TimeSpan ChimeWait = TimeSpan.FromSeconds(2);

    /// <summary>How long the test keeps recording after the first capture; the whole-system retry
    /// waits this less <see cref="ChimeWait"/>.</summary>
    private static readonly TimeSpan TestRemainder = TimeSpan.FromSeconds(2.5);

    /// <summary>Records with one source while the chime plays, returning whether the app side
    /// heard it above the app's threshold.</summary>
    private async Task<bool> HearsChimeAsync(TonePlayer chime, string? microphone, string path, bool wholeSystem)
    {
        using (testGate.EnterScope())
        {
            // Only the app peak is reset here. The microphone peak keeps growing, so after a
            // whole-system retry it covers both takes.
            testPeakThem = 0; // a previous take's peak says nothing about this one
        }

        engine.StartTest(microphone, path, wholeSystem); // stops the previous recording first
        await Task.Delay(TestLeadIn);
        chime.Play(Tones.Chime(), false);
        await Task.Delay(ChimeWait);
        return TestPeaks().Them > HeardThem;
    }

    private (float Me, float Them) TestPeaks()
    {
        using (testGate.EnterScope())
        {
            return (testPeakMe, testPeakThem);
        }
    }

    public INotifier Notifier { get; set; } = NoNotifier.Instance;

    /// <summary>The microphone peak above which the test counts the microphone as having heard something.</summary>
    private const float HeardMe = 0.02f;

    /// <summary>The app peak above which the test counts the chime as heard by the app capture.</summary>
    private const float HeardThem = 0.005f;

    // These two are written from the capture thread and read by the test, so they go through
    // <see cref="testGate"/>.
    private float testPeakMe;

    private float testPeakThem;
    private readonly ISettingsStore settings;
    private readonly IAppLog log;
    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer timer;
    private readonly CaptureEngine engine = new();
    private readonly CancellationTokenSource watching = new();

    /// <summary>The value of <see cref="Source"/> that records the whole system.</summary>
    public const string SystemSource = "system";

    /// <summary>Below these seconds of speech on each side, an automatically started recording is
    /// taken to have been no call and is thrown away.</summary>
    private const double MinimumSpeechMe = 1d;

    /// <summary>
    /// The recording is discarded only when this side stays under 1 s and the other under 2 s.
    /// Reaching either threshold keeps it.
    /// </summary>
    private const double MinimumSpeechThem = 2d;

    private string source = SystemSource;
    private string micID = "";
    private bool autoBalance = true;
    private bool removeCrosstalk = true;
    /// <summary>
    /// Volatile because WatchCallsAsync reads it on a thread-pool thread without going through the
    /// dispatcher.
    /// </summary>
    private volatile bool autoRecord;
    private string? autoStatus;
    private bool isRecording;
    private bool isBusy;
    private TimeSpan elapsed;
    private float appLevel;
    private float micLevel;
    private DetectedCall? currentCall;
    private bool autoStarted;
    private string? lastFile;
    private string? lastSaved;
    private string? lastDiscarded;
    private string? message;
    private DateTimeOffset? startedAt;
    private int callStreak;
    private DateTimeOffset? lastCallSeen;
    private bool autoSuppressed;
    private bool? launchAtLogin;

    /// <summary>A capture waiting to be encoded to its final file.</summary>
    /// <param name="Keep">The seconds of the capture to keep, or null to keep it all.</param>
    private sealed record PendingEncode(string Capture, string Final, double? Keep = null);

    private PendingEncode? pendingEncode;
    public ObservableCollection<AppChoice> Apps { get; } = [];
    public ObservableCollection<MicChoice> Mics { get; } = [];
    public ObservableCollection<float> AppHistory { get; } = [];
    public ObservableCollection<float> MicHistory { get; } = [];

    private string? detectionFailure;
    private string liveNotes = "";

    public RecorderModel(LibraryStore library, bool libraryIsTemporary, ISettingsStore settings, IAppLog log,
        Dispatcher dispatcher)
    {
        Library = library;
        Folder = library.Folder;
        this.settings = settings;
        this.log = log;
        this.dispatcher = dispatcher;
        // Missing settings fall back to the whole system, the system default microphone, and both
        // clean-up options on.
        source = settings.GetString("source") ?? SystemSource;
        micID = settings.GetString("mic") ?? "";
        autoBalance = settings.GetOptionalBool("autoBalance") ?? true;
        removeCrosstalk = settings.GetOptionalBool("removeCrosstalk") ?? true;
        autoRecord = settings.GetBool("autoRecord");
        // The engine calls these from its capture thread. BeginInvoke moves them to the UI thread,
        // where the bound collections are changed.
        engine.OnLevels = (app, mic) => dispatcher.BeginInvoke(() => Levels(app, mic));
        engine.OnFailure = error => dispatcher.BeginInvoke(() => RecordingFailed(error));
        // Created stopped; StartAsync starts it and StopAsync stops it.
        timer = new DispatcherTimer(TimeSpan.FromSeconds(0.5), DispatcherPriority.Normal, (_, _) => Tick(), dispatcher)
        {
            IsEnabled = false,
        };
        // Said up front: the library can't keep anything made now.
        if (libraryIsTemporary)
        {
            message = L.T("The library couldn't be opened, so titles, transcripts and summaries made now won't be kept. Recordings are still saved. Quit and reopen PelvoDor to try again.");
        }

        // Not awaited; the pickers fill in when the device lookup finishes.
        _ = RefreshDevicesAsync();
        RecoverCaptures();
        // Runs on the thread pool for the model's lifetime and ends when watching is cancelled.
        _ = Task.Run(() => WatchCallsAsync(watching.Token));
    }

    /// <summary>The library this window writes to. Owned by whoever created it.</summary>
    public LibraryStore Library { get; }

    public string Folder { get; }

    /// <summary>What's being recorded – <see cref="SystemSource"/> or one application's
    /// executable.</summary>
    public string Source
    {
        get => source;
        set
        {
            // NoSelection and null are what the pickers can push back while their lists are
            // replaced. Both are ignored, so the real choice isn't lost.
            if (value == null || value == NoSelection || SameSource(value, source))
            {
                return;
            }

            if (!Apps.Any(choice => SameSource(choice.Source, value)))
            {
                // A source that isn't listed yet is added, so the picker can show it.
                Apps.Insert(0, new AppChoice(Path.GetFileNameWithoutExtension(value), value));
            }

            // The listed spelling is the one kept.
            source = Apps.First(choice => SameSource(choice.Source, value)).Source;
            Changed(nameof(Source));
            SaveSelections();
            Changed(nameof(SourceName));
        }
    }

    public string MicID
    {
        get => micID;
        set
        {
            if (value == null || value == NoSelection || !Set(ref micID, value))
            {
                return;
            }

            SaveSelections();
            Changed(nameof(MicName));
        }
    }

    public bool RecordsWholeSystem
    {
        get => settings.GetBool(WholeSystemKey);
        private set
        {
            if (value == RecordsWholeSystem)
            {
                return;
            }

            settings.Set(WholeSystemKey, value);
            Changed(nameof(RecordsWholeSystem));
        }
    }

    /// <summary>Records a short test with a chime and measures what the microphone and the app
    /// capture heard, remembering whether the whole system had to be recorded.</summary>
    public async Task RunAudioTestAsync()
    {
        if (IsRecording || IsBusy)
        {
            return;
        }

        IsBusy = true;
        // The handler in place is chained, so the meters keep moving during the test, and it is
        // put back in finally.
        var reported = engine.OnLevels;
        try
        {
            AudioTest = new AudioTest.Running();
            // The return still runs the finally, which keeps this Failed result (it isn't Running)
            // and clears IsBusy.
            if (!MicrophoneAccess.IsAllowed) // says what's wrong instead of showing two silent meters
            {
                AudioTest = new AudioTest.Failed(L.T("No sound, allow Microphone"));
                return;
            }

            MicHistory.Clear();
            AppHistory.Clear();
            using (testGate.EnterScope())
            {
                testPeakMe = 0;
                testPeakThem = 0;
            }

            engine.OnLevels = (app, mic) =>
            {
                using (testGate.EnterScope())
                {
                    testPeakMe = Math.Max(testPeakMe, mic);
                    testPeakThem = Math.Max(testPeakThem, app);
                }

                reported?.Invoke(app, mic);
            };
            var microphone = MicID.Length == 0 ? null : MicID;
            // A fresh name for each test; HearOwnSoundAsync deletes the file whatever the outcome.
            var path = Path.Combine(Path.GetTempPath(), $"lanvovex-test-{Guid.NewGuid():N}.capture.wav");
            // Run on the thread pool, so the test's delays and engine calls stay off the UI
            // thread.
            var heard = await Task.Run(() => HearOwnSoundAsync(microphone, path));
            // Zeroed because the last level report would otherwise leave the meters raised after
            // the test.
            AppLevel = 0;
            MicLevel = 0;
            // Only a test that heard the chime changes the saved whole-system choice.
            if (heard.WholeSystem is { } capturedTheWholeSystem)
            {
                RecordsWholeSystem = capturedTheWholeSystem;
            }

            AudioTest = heard.Result;
        }
        finally
        {
            engine.OnLevels = reported;
            // An exception other than a capture failure would leave Running. It is reset so
            // IsTesting doesn't stay true.
            if (AudioTest is AudioTest.Running) // ended without a result
            {
                AudioTest = new AudioTest.Idle();
            }

            IsBusy = false;
        }
    }

    public bool AutoBalance
    {
        get => autoBalance;
        set
        {
            if (Set(ref autoBalance, value))
            {
                SaveSelections();
            }
        }
    }

    public bool RemoveCrosstalk
    {
        get => removeCrosstalk;
        set
        {
            if (Set(ref removeCrosstalk, value))
            {
                SaveSelections();
            }
        }
    }

    public bool CleanUpAudio
    {
        // On only when both options are on; setting it sets both.
        get => AutoBalance && RemoveCrosstalk;
        set
        {
            AutoBalance = value;
            RemoveCrosstalk = value;
            Changed(nameof(CleanUpAudio));
        }
    }

    /// <summary>Whether a detected call starts a recording by itself. Saved across runs.</summary>
    public bool AutoRecord
    {
        get => autoRecord;
        set
        {
            if (autoRecord == value)
            {
                return;
            }

            autoRecord = value;
            settings.Set("autoRecord", value);
            Changed(nameof(AutoRecord));
            if (!value)
            {
                AutoStatus = null;
            }
        }
    }

    /// <summary>What call detection is doing, for the indicator row – null when there's nothing
    /// to say.</summary>
    public string? AutoStatus
    {
        get => autoStatus;
        private set => Set(ref autoStatus, value);
    }

    public bool IsRecording
    {
        get => isRecording;
        private set { if (Set(ref isRecording, value)) ChangedAll(nameof(RecordLabel), nameof(RecordingName)); }
    }

    /// <summary>Whether a start/stop is in flight, so the toggles and audio settings don't offer
    /// something that would only be a silent no-op while it runs.</summary>
    public bool IsBusy
    {
        get => isBusy;
        private set => Set(ref isBusy, value);
    }

    /// <summary>How long the current recording has been running.</summary>
    public TimeSpan Elapsed
    {
        get => elapsed;
        private set { if (Set(ref elapsed, value)) ChangedAll(nameof(ElapsedText), nameof(RecordLabel)); }
    }

    public string ElapsedText => Clock(Elapsed);

    public string RecordLabel => IsRecording ? $"{L.T("Stop")}  {ElapsedText}" : L.T("Record");

    public float AppLevel
    {
        get => appLevel;
        private set => Set(ref appLevel, value);
    }

    public float MicLevel
    {
        get => micLevel;
        private set => Set(ref micLevel, value);
    }

    public string LiveNotes
    {
        get => liveNotes;
        set => Set(ref liveNotes, value ?? "");
    }

    public DetectedCall? CurrentCall
    {
        get => currentCall;
        private set => Set(ref currentCall, value);
    }

    /// <summary>Whether a recording was started by call detection, which is what entitles it to be
    /// thrown away if no call turns out to have been there.</summary>
    public bool AutoStarted
    {
        get => autoStarted;
        private set => Set(ref autoStarted, value);
    }

    /// <summary>The file of the current or last recording – the capture while recording, the
    /// compressed file once it's saved.</summary>
    public string? LastFile
    {
        get => lastFile;
        private set { if (Set(ref lastFile, value)) Changed(nameof(RecordingName)); }
    }

    /// <summary>Where the finished recording ended up, distinct from <see cref="LastFile"/>, which also
    /// points at a capture that's still being recorded. Null if nothing was saved.</summary>
    public string? LastSaved
    {
        get => lastSaved;
        private set => Set(ref lastSaved, value);
    }

    /// <summary>The channel name of an automatically recorded call that turned out to be nothing, so the
    /// list can say it was discarded instead of saying nothing at all happened.</summary>
    public string? LastDiscarded
    {
        get => lastDiscarded;
        private set => Set(ref lastDiscarded, value);
    }

    public string? Message
    {
        get => message;
        set => Set(ref message, value);
    }

    /// <summary>When call detection last saw a call.</summary>
    public DateTimeOffset? LastCallSeen => lastCallSeen;

    /// <summary>The file name of the last recording, for the stop panel.</summary>
    public string? RecordingName => Path.GetFileName(pendingEncode?.Final ?? LastFile);

    public string MicName => Mics.FirstOrDefault(mic => mic.Id == MicID)?.Name ?? L.T("System default");

    public string SourceName => Apps.FirstOrDefault(app => app.Source == Source)?.Name ?? L.T("All apps");

    /// <summary>Formats an interval as m:ss, or as h:mm:ss from an hour on.</summary>
    public static string Clock(TimeSpan interval)
    {
        // Fractions are dropped: 59.9 s shows 0:59, and 3725 s shows 1:02:05.
        var seconds = (long)interval.TotalSeconds;
        return seconds < 3600
            ? string.Create(CultureInfo.InvariantCulture, $"{seconds / 60}:{seconds % 60:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}");
    }

    // ---- Finding out what's there ---------------------------------------------------------------

    public async Task RefreshDevicesAsync()
    {
        var wanted = Source;
        var (running, microphones, isRunning) = await Task.Run(() => (
            RunningApps(),
            ConnectedMicrophones(),
            IsRunning(wanted)));
        var apps = running.ToList();
        if (wanted != SystemSource && !apps.Any(choice => SameSource(choice.Source, wanted)))
        {
            // The chosen application isn't in the list – it keeps being offered, flagged when it
            // isn't running, so the choice isn't lost.
            var name = Path.GetFileNameWithoutExtension(wanted);
            apps.Insert(0, new AppChoice(isRunning
                ? name
                : L.T("{0} (not running)", name), wanted));
        }

        apps.Add(new AppChoice(L.T("All apps"), SystemSource));
        // Read again after the await, because the user can change the source while the lists are
        // built.
        var chosenSource = Source;
        // A microphone that is no longer connected falls back to "", the system default.
        var chosenMic = microphones.Any(mic => mic.Id == MicID) ? MicID : "";

        // The selection goes through a placeholder first, so the bindings see a change and pick
        // the real choice up again from the replaced lists.
        Replace(Apps, apps);
        Replace(Mics, microphones);
        // Falls back to the whole system when the current choice isn't in the new list.
        var safeSource = apps.FirstOrDefault(choice => SameSource(choice.Source, chosenSource))?.Source ?? SystemSource;
        // Written to the fields, not through the setters. The setters would ignore NoSelection and
        // would save the selection to settings.
        source = NoSelection;
        micID = NoSelection;
        ChangedAll(nameof(Source), nameof(MicID));
        source = safeSource;
        micID = chosenMic;
        ChangedAll(nameof(Source), nameof(MicID), nameof(SourceName), nameof(MicName));
    }

    // ---- Recording --------------------------------------------------------------------------------

    public void Toggle()
    {
        // Stopping an automatic recording by hand bars the next one until the call is over,
        // otherwise the still-running call would start another recording straight away.
        if (IsRecording && AutoStarted)
        {
            // Set before StopAsync, which clears AutoStarted. It also keeps that stop from
            // trimming the recording to the call.
            autoSuppressed = true;
        }

        if (!IsRecording)
        {
            _ = StartAsync();
        }
        else
        {
            _ = StopAsync();
        }
    }

    /// <summary>Starts a recording. <paramref name="detected"/> is a call found by the watcher: it
    /// names the recording, decides what is recorded, and lets the recording be thrown away if it
    /// turns out to have been nothing. A recording started by hand passes none.</summary>
    public async Task StartAsync(DetectedCall? detected = null)
    {
        // A second start while one is running or in flight does nothing.
        if (IsRecording || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            AudioSource? audioSource;
            string? microphone;
            string capture;
            bool balance;
            bool crosstalk;
            bool wholeSystem;
            Message = null;
            if (detected?.Source is AudioSource.Application detectedApp) // follow a call that moved to another process
            {
                Source = detectedApp.ExecutableName;
            }

            SaveSelections(); // what was chosen to record with is the setting, not just this recording's picker state
            // A detected call's source is used as it is. For a manual start, the chosen app is
            // looked up off the UI thread, and null means it isn't running.
            audioSource = detected?.Source ?? await Task.Run(ChosenSource);
            if (audioSource == null)
            {
                Message = L.T("{0} isn't running. Open it, or choose All apps, then record again.", SourceName);
                return;
            }

            Directory.CreateDirectory(Folder);
            var capturedAt = DateTimeOffset.Now;
            // Invariant culture and hyphens keep the name the same under every locale and free of
            // colons, which Windows file names forbid.
            var timestamp = capturedAt.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            // Detected calls add their label. UnusedRecordingPath appends -2, -3 and so on when
            // the name is taken.
            var final = UnusedRecordingPath(Folder, $"rec-{timestamp}{(detected == null ? "" : "-" + detected.Label)}");
            capture = RecordingFile.CapturePath(final);
            microphone = MicID.Length == 0 ? null : MicID;
            balance = AutoBalance;
            crosstalk = RemoveCrosstalk;
            wholeSystem = RecordsWholeSystem; // persisted by the test, not per recording
            await Task.Run(() => engine.Start(audioSource, microphone, capture, balance, crosstalk, wholeSystem));
            // Set only after the engine started, so a failed start leaves nothing to encode.
            pendingEncode = new PendingEncode(capture, final);
            log.Write($"recording started: {Path.GetFileName(capture)}, source {audioSource}{(engine.RecordsWholeSystem ? ", whole system" : "")}");
            LastFile = capture;
            LiveNotes = "";
            AppHistory.Clear();
            MicHistory.Clear();
            IsRecording = true;
            CurrentCall = detected;
            AutoStarted = detected != null;
            if (detected != null)
            {
                AutoStatus = L.T("Auto-recording {0} call", detected.Label);
            }

            // Duration and trimming are measured from here, after the engine has started.
            startedAt = DateTimeOffset.Now;
            Elapsed = TimeSpan.Zero;
            timer.Start();
        }
        catch (Exception error) when (IsCaptureFailure(error))
        {
            log.Write($"start failed: {Log.Describe(error)}");
            if (detected != null)
            {
                autoSuppressed = true; // don't retry every second for a call that can't be recorded
            }

            Message = error is NoMicrophoneException
                ? L.T("No microphone was found. Connect one, or allow microphone access for desktop apps in Windows Settings › Privacy & security › Microphone.")
                : error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task StopAsync()
    {
        if (!IsRecording || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Returns the seconds of speech on each side, or null; the discard rule below uses it.
            var speech = await Task.Run(engine.Stop); // file writes and player teardown off the UI thread
            // Falls back to now, which gives a duration of about zero, if no start time was
            // recorded.
            var started = startedAt ?? DateTimeOffset.Now;
            var duration = (DateTimeOffset.Now - started).TotalSeconds;
            if (speech != null)
            {
                log.Write(string.Create(CultureInfo.InvariantCulture, $"speech heard: me {speech.Me:F1} s, them {speech.Them:F1} s"));
            }

            // Null speech never discards. Both sides must fall short: me 0.8 s and them 1.5 s is
            // discarded, while me 0.8 s and them 2.5 s is kept. This is computed before
            // AutoStarted is cleared below.
            var discardCall = AutoStarted && speech is { Me: < MinimumSpeechMe, Them: < MinimumSpeechThem };

            // An automatic recording ends some time after the call did; keep only up to shortly
            // after the call was last seen, when that's shorter than the whole recording.
            if (AutoStarted && !autoSuppressed && lastCallSeen is { } seen && pendingEncode != null)
            {
                // For example, a call last seen 300 s after the start keeps 301 s. In a 306 s
                // recording, the last 5 s spent waiting out the grace period are cut.
                var remainder = (seen - started + CallEndPadding).TotalSeconds;
                // Below one second means the call was last seen before or right at the start. Not
                // below the duration means nothing would be cut. In both cases the whole recording
                // is kept.
                if (remainder > 1 && remainder < duration)
                {
                    pendingEncode = pendingEncode with { Keep = remainder };
                    duration = remainder;
                }
            }

            timer.Stop();
            startedAt = null;
            IsRecording = false;
            AppLevel = 0;
            MicLevel = 0;
            AutoStarted = false;
            if (discardCall)
            {
                // Hardly anyone spoke, so there was no call to keep.
                var what = CurrentCall?.Label ?? "Call";
                log.Write($"discarding unanswered {what} call ({Path.GetFileName(LastFile) ?? "-"})");
                if (pendingEncode is { } pending)
                {
                    // Normally the same path as LastFile. File.Delete doesn't throw for a missing
                    // file, so the second delete does nothing.
                    TryDelete(pending.Capture);
                }

                if (LastFile is { } partial)
                {
                    TryDelete(partial);
                }

                pendingEncode = null;
                LastFile = null;
                LastDiscarded = Recording.ChannelNameFor(CurrentCall?.Label);
                return;
            }

            var notes = LiveNotes.Trim();
            LiveNotes = "";
            var encode = pendingEncode;
            if (encode == null)
            {
                return;
            }

            pendingEncode = null;
            // Written next to the final file before encoding. On success the notes file is deleted
            // below; on failure it stays with the capture for the next start.
            RecordingFile.KeepNotes(notes, encode.Final);
            var call = CurrentCall;
            var callSource = call != null
                ? new CallSource(call.Label, (call.Source as AudioSource.Application)?.ExecutableName)
                : null;
            var processing = Library.RegisterProcessing(encode.Final, started, duration, callSource,
                notes.Length == 0 ? null : notes);
            Message = L.T("Compressing…");
            // || short-circuits, so the second encode runs only when the first failed.
            var saved = await Task.Run(() => FinishEncode(encode) || FinishEncode(encode)); // one retry, in case the file was busy
            if (saved)
            {
                TryDelete(RecordingFile.NotesPath(encode.Final));
                if (processing is { } id)
                {
                    Library.FinishProcessing(id, encode.Final, duration);
                }

                LastFile = encode.Final;
                LastSaved = encode.Final;
                Message = null;
            }
            else
            {
                if (processing is { } id)
                {
                    // The capture stays on disk, since FinishEncode deletes it only after a good
                    // encode, and RecoverCaptures encodes it on the next start.
                    Library.AbandonProcessing(id);
                }

                // Cleared so the stop panel doesn't point at a file that isn't the finished
                // recording.
                LastFile = null;
                Message = L.T("Couldn't compress this recording. It's kept and will be saved when PelvoDor next starts.");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Main window closing --------------------------------------------------------------------

    /// <summary>Best effort on the way out: stop the capture and encode it, waiting at most
    /// twenty seconds. What isn't encoded by then is recovered on the next start.</summary>
    public void StopBeforeQuit()
    {
        // Cancelled first so the watcher can't start a recording during the quit.
        watching.Cancel();
        if (!IsRecording)
        {
            return;
        }

        var pending = pendingEncode;
        if (pending != null)
        {
            // Notes typed during the recording can't be rebuilt, so they're written next to the
            // recording now, before the encode that might not finish inside the wait below.
            RecordingFile.KeepNotes(LiveNotes, pending.Final);
        }

        // Wait returns after 20 s even if the work hasn't finished. That work keeps running until
        // the process ends, and a capture not encoded by then stays for RecoverCaptures.
        Task.Run(() =>
        {
            engine.Stop();
            if (pending != null)
            {
                FinishEncode(pending);
            }
        }).Wait(TimeSpan.FromSeconds(20));
    }

    // ---- Opening the recordings folder --------------------------------------------------------------

    /// <summary>Opens the recordings folder in Explorer, so the recordings can be handled directly.</summary>
    public void RevealFolder()
    {
        Directory.CreateDirectory(Folder);
        new WindowsShell().OpenFile(Folder);
    }

    public void Dispose()
    {
        watching.Cancel();
        watching.Dispose();
        engine.Dispose();
    }

    private void Levels(float app, float mic)
    {
        AppLevel = app;
        MicLevel = mic;
        Push(AppHistory, app);
        Push(MicHistory, mic);
    }

    /// <summary>Keeps a meter's history to <see cref="HistoryLength"/> entries. Called on the UI
    /// thread only, like every binding.</summary>
    private static void Push(ObservableCollection<float> history, float level)
    {
        history.Add(level);
        while (history.Count > HistoryLength)
        {
            history.RemoveAt(0);
        }
    }

    private void Tick()
    {
        if (startedAt is { } started)
        {
            Elapsed = DateTimeOffset.Now - started; // wall clock, not a per-tick sum that drifts
        }
    }

    private void RecordingFailed(Exception error)
    {
        // A failure can arrive after a stop has already finished; it is ignored then.
        if (IsRecording)
        {
            // The capture stopped, so what was recorded is saved the same way as a stop the user asked for.
            Message = L.T("Recording stopped: {0}", error.Message);
            _ = StopAsync();
        }
    }

    // ---- Watching for calls ------------------------------------------------------------------------

    /// <summary>Polls for a call every second while automatic recording is on, here rather than in
    /// the window so a recording started by one doesn't need it open.</summary>
    private async Task WatchCallsAsync(CancellationToken cancellation)
    {
        using var everySecond = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await everySecond.WaitForNextTickAsync(cancellation))
            {
                if (!autoRecord)
                {
                    continue;
                }

                // When detection throws, call stays null and is passed on as no call. A detector
                // that keeps failing therefore ends an automatic recording after the grace period.
                DetectedCall? call = null;
                try
                {
                    call = CallDetector.CurrentCall();
                    // Cleared on success, so a failure that comes back later is logged again.
                    detectionFailure = null;
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    NoteDetectionFailure(error);
                }

                try
                {
                    // Awaited, so a slow UI thread delays the next poll instead of stacking
                    // dispatches.
                    await dispatcher.InvokeAsync(() => PollCalls(call));
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    NoteDetectionFailure(error);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The window is closing.
        }
    }

    private void NoteDetectionFailure(Exception error)
    {
        var text = Log.Describe(error);
        if (text == detectionFailure) // a persistent failure every second would fill the log
        {
            return;
        }

        detectionFailure = text;
        log.Write($"call detection failed: {text}");
    }

    /// <summary>Reacts to one poll's result – on the UI thread, since it starts and stops the capture.</summary>
    private void PollCalls(DetectedCall? call)
    {
        // Checked again because AutoRecord can be switched off between the poll and this dispatch.
        if (!AutoRecord)
        {
            AutoStatus = null;
            return;
        }

        var now = DateTimeOffset.Now;
        if (call is { } detected)
        {
            lastCallSeen = now;
            callStreak++;
            // With one poll a second, a call has to be seen on three polls in a row, about three
            // seconds, before recording starts. A single poll without it resets the count.
            if (!IsRecording && !IsBusy && !autoSuppressed && callStreak >= 3)
            {
                _ = StartAsync(detected);
            }

            if (!IsRecording)
            {
                AutoStatus = autoSuppressed
                    ? L.T("{0} call – not recording", detected.Label)
                    : L.T("{0} call detected…", detected.Label);
            }
        }
        else
        {
            callStreak = 0;
            // If no call was ever seen, MinValue makes this true at once. Otherwise, with a 5 s
            // grace, the first empty poll more than 5 s after the last sighting ends the
            // recording, usually about 6 s after it.
            var beyondGrace = now - (lastCallSeen ?? DateTimeOffset.MinValue) > CallEndGrace;
            if (beyondGrace)
            {
                // Suppression is lifted only once the call has been gone for the whole grace
                // period, so a call that drops out for a poll or two isn't recorded again.
                autoSuppressed = false;
            }

            // Only recordings started by detection are stopped here; a manual one runs until it's
            // stopped.
            if (IsRecording && AutoStarted && !IsBusy && beyondGrace)
            {
                _ = StopAsync();
            }

            if (!IsRecording)
            {
                AutoStatus = L.T("Waiting for a call…");
            }
        }
    }

    /// <summary>The source a manual recording uses – the whole system, or the chosen app. The app's
    /// executable name is mapped back to its running root processes; the one in a detected call is
    /// preferred, otherwise the first. Null when the app isn't running.</summary>
    private AudioSource? ChosenSource()
    {
        if (Source == SystemSource)
        {
            return new AudioSource.SystemAudio();
        }

        var executable = Source;
        var identifiers = ProcessTable.Snapshot().RootsWithName(executable).ToList();
        if (identifiers.Count == 0)
        {
            return null;
        }

        var chosen = identifiers[0];
        try
        {
            // A detected call in one of this app's root processes wins over the first instance.
            if (CallDetector.CurrentCall()?.Source is AudioSource.Application detectedApp && identifiers.Contains(detectedApp.ProcessId)) // follow a call that has moved to another process
            {
                chosen = detectedApp.ProcessId;
            }
        }
        catch (Exception error) when (AudioFailure.Is(error))
        {
            // Can't enumerate audio sessions – the first instance will do.
        }

        return new AudioSource.Application(chosen, executable);
    }

    /// <summary>Encodes captures left behind by a crash or power cut so they aren't lost, off the
    /// main thread. A capture is only deleted once it's encoded, and the library is reindexed with
    /// the recordings made.</summary>
    private void RecoverCaptures()
    {
        var folder = Folder;
        _ = Task.Run(async () =>
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            var encoded = new List<string>();
            foreach (var capture in Directory.EnumerateFiles(folder).Where(RecordingFile.IsCapture))
            {
                var final = RecordingFile.RecordingPath(capture);
                // Recovered captures are encoded whole, with no trim. A failed one is left for the
                // next start.
                var ok = RecordingFile.TryEncodeOpus(capture, final, null, out _);
                if (ok)
                {
                    TryDelete(capture);
                    encoded.Add(final); // a newly encoded recording needs indexing
                }

                log.Write($"recovering {Path.GetFileName(capture)}: {(ok ? "ok" : "FAILED")}");
            }

            if (encoded.Count > 0)
            {
                await Library.ReindexAsync(encoded);
            }
        });
    }

    /// <returns>Whether the capture was encoded; the capture is deleted only then.</returns>
    private bool FinishEncode(PendingEncode pending)
    {
        var ok = RecordingFile.TryEncodeOpus(pending.Capture, pending.Final, pending.Keep, out var reason);
        log.Write($"opus encode {Path.GetFileName(pending.Final)}: {(ok ? "ok" : "FAILED (" + reason + ")")}" +
                  (pending.Keep is { } keep ? string.Create(CultureInfo.InvariantCulture, $", trimmed to {keep:F1} s") : ""));
        if (ok)
        {
            TryDelete(pending.Capture); // left on a failure so recovery can encode it later
        }

        return ok;
    }

    private static string UnusedRecordingPath(string folder, string name)
    {
        string Candidate(int attempt) =>
            Path.Combine(folder, (attempt == 1 ? name : $"{name}-{attempt}") + ".ogg");

        var index = 1;
        // Both the .ogg and its capture are checked, so a capture left for recovery is never
        // reused. A name "rec-X" gives rec-X.ogg, then rec-X-2.ogg, then rec-X-3.ogg.
        for (; File.Exists(Candidate(index)) || File.Exists(RecordingFile.CapturePath(Candidate(index))); index++)
        {
        }

        return Candidate(index);
    }

    private void SaveSelections()
    {
        settings.Set("source", Source);
        settings.Set("mic", MicID);
        settings.Set("autoBalance", AutoBalance);
        settings.Set("removeCrosstalk", RemoveCrosstalk);
    }

    /// <summary>The running applications with a titled main window, other than this one, once per
    /// executable and sorted by the name shown.</summary>
    private static IReadOnlyList<AppChoice> RunningApps()
    {
        var ownId = Environment.ProcessId;
        // Keyed case-insensitively; TryAdd keeps the first process found for each executable.
        var choices = new Dictionary<string, AppChoice>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id == ownId || process.MainWindowHandle == 0 || process.MainWindowTitle.Length == 0)
                    {
                        continue;
                    }

                    // ".exe" is added so the entry matches the form Source stores.
                    var executable = process.ProcessName + ".exe";
                    choices.TryAdd(executable, new AppChoice(Described(process) ?? process.ProcessName, executable));
                }
                catch (Exception error) when (error is InvalidOperationException
                    or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    // It exited, or this process's windows can't be enumerated.
                }
            }
        }

        return [.. choices.Values.OrderBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>Whether a process by this executable name is running right now – the whole system
    /// always is.</summary>
    private static bool IsRunning(string executable)
    {
        if (executable == SystemSource)
        {
            return true;
        }

        // GetProcessesByName takes the name without ".exe". Only the count is needed, so the
        // processes are disposed right away.
        var matching = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
        foreach (var process in matching)
        {
            process.Dispose();
        }

        return matching.Length > 0;
    }

    /// <summary>The application's own file description, or null when there is none or the module
    /// can't be read.</summary>
    private static string? Described(Process process)
    {
        try
        {
            var description = process.MainModule?.FileVersionInfo.FileDescription?.Trim();
            return description is { Length: > 0 } ? description : null;
        }
        catch (Exception error) when (error is InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>System default first, then the devices Windows currently sees.</summary>
    private static IReadOnlyList<MicChoice> ConnectedMicrophones()
    {
        // The default entry has a null id and is always present, even when enumeration fails.
        var all = new List<MicChoice> { new(L.T("System default"), null) };
        try
        {
            all.AddRange(Microphones.All().Select(microphone => new MicChoice(microphone.Name, microphone.Id)));
        }
        catch (Exception error) when (AudioFailure.Is(error))
        {
            // No microphones – the pickers just offer the default.
        }

        return all;
    }

    /// <summary>Executable names compare ordinally, ignoring case.</summary>
    private static bool SameSource(string one, string other) =>
        string.Equals(one, other, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces a list's contents in place, so bindings to the collection stay.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        collection.Clear();
        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    /// <summary>
    /// IOException and InvalidOperationException count as capture failures too; anything else
    /// propagates to the caller.
    /// </summary>
    private static bool IsCaptureFailure(Exception error) =>
        AudioFailure.Is(error) || error is IOException or InvalidOperationException;

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Already gone, or antivirus is still holding the file.
        }
    }

    /// <summary>Whether the app starts when the user signs in.</summary>
    public bool LaunchAtLogin
    {
        get
        {
            // Read once and cached; the setter refreshes it.
            launchAtLogin ??= LoginItem.IsEnabled;
            return launchAtLogin.Value;
        }
        set
        {
            if (value != LaunchAtLogin)
            {
                try
                {
                    LoginItem.Set(value);
                }
                catch (Exception error) when (LoginItem.IsRegistryFailure(error))
                {
                    log.Write("launch at login failed: " + Log.Describe(error));
                    Message = L.T("Couldn't change the login item: {0}", error.Message);
                }

                // Read back after the attempt, so the cache matches the registry even when the
                // change failed.
                launchAtLogin = LoginItem.IsEnabled;
            }

            // Raised even when nothing changed, so a toggle the user flipped snaps back to the
            // real state.
            Changed(nameof(LaunchAtLogin));
        }
    }

    /// <summary>
    /// Placeholder that the Source and MicID setters ignore; see RefreshDevicesAsync.
    /// </summary>
    private const string NoSelection = "\0";
    public const int HistoryLength = 110;

    /// <summary>The settings key for <see cref="RecordsWholeSystem"/>.</summary>
    public const string WholeSystemKey = "recordsWholeSystem";
}
