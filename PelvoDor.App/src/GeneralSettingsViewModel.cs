using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using PelvoDor.Core;
using Microsoft.Win32;

namespace PelvoDor.App;

/// <summary>Preferences: the one place the owner can see and change how the recorder behaves. The device
/// choice goes through <see cref="RecorderModel"/> so a choice made here reaches the next recording.</summary>
public sealed class GeneralSettingsViewModel : Observable
{
    private readonly LibraryStore library;
    private readonly AppLanguageSettings language;
    private string appLanguage;

    public GeneralSettingsViewModel(RecorderModel recorder, LibraryStore library, AppLanguageSettings language, Permissions permissions, Action relaunch, Dispatcher dispatcher)
    {
        this.library = library;
        this.language = language;
        Recorder = recorder;
        Permissions = permissions;
        appLanguage = language.Chosen;
        // The "" entry means following Windows and is kept first, with a separator before the
        // named languages.
        var choices = new List<PopUpEntry> { PopUpEntry.Item("", L.T("Same as Windows")), PopUpEntry.Separator };
        choices.AddRange(from code in AppLanguage.ByNativeName select PopUpEntry.Item(code, AppLanguage.NativeName(code)));
        AppLanguages = new ReadOnlyCollection<PopUpEntry>(choices);
        RestartNow = new Command(relaunch);
        ShowFolder = new Command(recorder.RevealFolder);
        FixPermission = new Command(permissions.FixMissing);
        // Changed is relayed through the dispatcher, so StorageSummary is raised on the
        // dispatcher's thread whichever thread raised Changed.
        library.Changed += () => dispatcher.BeginInvoke(() => Changed(nameof(StorageSummary)));
        // Both notes depend only on IsRecording, so they are refreshed together.
        recorder.PropertyChanged += (_, change) => { if (change.PropertyName == nameof(RecorderModel.IsRecording)) ChangedAll(nameof(RestartNote), nameof(RecordingNote)); };
    }

    public RecorderModel Recorder { get; }
    public Permissions Permissions { get; }

    /// <summary>Every language the app can wear, by its own name in it, "" first for following Windows.</summary>
    public IReadOnlyList<PopUpEntry> AppLanguages { get; }

    public string ChosenLanguage
    {
        get => appLanguage;
        set
        {
            // Null is ignored, and Set returns false for an unchanged value, so Apply and the
            // restart check run only on a real change.
            if (value == null || !Set(ref appLanguage, value)) return;
            language.Apply(value);
            Changed(nameof(NeedsRestart));
        }
    }

    /// <summary>Whether the choice would change the language shown now, and so whether a restart is
    /// offered.</summary>
    public bool NeedsRestart => language.Shown(appLanguage) != language.InUse;

    /// <summary>Over the restart offer while a call is recording, and empty otherwise.</summary>
    public string RestartNote => Recorder.IsRecording ? L.T("Available when the recording ends.") : "";

    public ICommand RestartNow { get; }
    public ICommand ShowFolder { get; }
    public ICommand FixPermission { get; }

    /// <summary>Over the recording group while a call is recording, and empty otherwise.</summary>
    public string RecordingNote => Recorder.IsRecording ? L.T("These can be changed after this recording.") : "";

    public string Folder => Recorder.Folder;

    /// <summary>The recording format's rate, with the number of recordings and the space they use.</summary>
    public string StorageSummary
    {
        get
        {
            var recordings = library.Recordings;
            // An empty library sums to 0 and shows as "0 bytes".
            var size = FileSize(recordings.Sum(recording => recording.SizeBytes));
            return L.T("Ogg Opus, under 11 MB per hour") + " · " + L.T("{0} recordings", recordings.Count) + ", " + size;
        }
    }

    public void Appeared()
    {
        // Devices and permissions are read again each time the page appears, so the page shows
        // their current state.
        Recorder.RefreshDevicesAsync();
        Permissions.Refresh();
    }

    /// <summary>Sizes in decimal units: bytes, kB, MB or GB.</summary>
    public static string FileSize(long bytes)
    {
        var culture = CultureInfo.CurrentCulture;
        // Units are decimal, and F0 can round up past a unit: 999_999 bytes shows as "1000 kB",
        // while 1_500_000 shows as "1.5 MB".
        return bytes switch
        {
            < 1_000 => L.T("{0} bytes", bytes),
            < 1_000_000 => (bytes / 1_000.0).ToString("F0", culture) + " kB",
            < 1_000_000_000 => (bytes / 1_000_000.0).ToString("F1", culture) + " MB",
            _ => (bytes / 1_000_000_000.0).ToString("F2", culture) + " GB",
        };
    }
}
