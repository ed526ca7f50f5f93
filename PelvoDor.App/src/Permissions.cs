using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using PelvoDor.Capture;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// The single permission the app needs, Microphone, as the app sees it: nothing runs until it is allowed,
/// and it is what the settings card and the record button reflect. The permission listing keeps the same
/// shape so the card still reads off one source of truth; only one permission remains.
/// </summary>
public sealed class Permissions : Observable
{
    public enum Kind { Microphone }

    public static IReadOnlyList<Kind> AllCases { get; } = [Kind.Microphone];

    /// <summary>
    /// Setting the variable at all, with any value, makes the microphone count as allowed.
    /// </summary>
    private static readonly bool Demo = Environment.GetEnvironmentVariable("DSREC_DEMO") != null;

    private readonly ILinkOpener links;
    private DispatcherTimer? poll;
    private bool microphone;

    public Permissions(ILinkOpener links)
    {
        this.links = links;
        Refresh();
    }

    public bool Microphone
    {
        get => microphone;
        private set
        {
            // The derived properties all read Microphone, so they are announced together, and only
            // when it changes.
            if (Set(ref microphone, value, nameof(Microphone)))
                ChangedAll(nameof(RequiredGranted), nameof(Missing), nameof(AllAllowed), nameof(FixLabel));
        }
    }

    /// <summary>Microphone is the only permission the app needs, and it is not allowed until it is.</summary>
    public bool RequiredGranted => Microphone;

    /// <summary>There is no in-app request any more: allowing happens in Windows Settings or on first launch.</summary>
    public bool RequiredAsked => true;

    public IReadOnlyList<Kind> Missing
    {
        get
        {
            return AllCases.Where(kind => !IsGranted(kind)).ToList();
        }
    }

    public bool AllAllowed => Missing.Count == 0;

    public string MicrophoneName => Name(Kind.Microphone);
    /// <summary>
    /// Empty when nothing is missing. Microphone is required, so the label is always the "Fix"
    /// form.
    /// </summary>
    public string FixLabel => Missing.Count > 0 ? (IsRequired(Missing[0]) ? L.T("Fix {0}…", Name(Missing[0])) : L.T("Set Up {0}…", Name(Missing[0]))) : "";

    /// <summary>
    /// The kind is ignored, since Microphone is the only one.
    /// </summary>
    public static string Name(Kind kind) => L.T("Microphone");

    /// <summary>Microphone is the only permission the app needs.</summary>
    public static bool IsRequired(Kind kind) => kind == Kind.Microphone;

    /// <summary>Whether the permission is allowed; Microphone is the only one there is.</summary>
    public bool IsGranted(Kind kind) => Microphone;

    public bool WasAsked(Kind kind) => true;

    public void Refresh()
    {
        Microphone = Demo || MicrophoneAccess.IsAllowed;
    }

    public void StartWatching()
    {
        // A second call while watching does nothing, so only one timer ever runs.
        if (poll != null) return;
        // A cheap, non-modal heartbeat that re-reads the permission so allowing or revoking it in Settings
        // updates live.
        poll = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => Refresh(), Dispatcher.CurrentDispatcher);
    }
    /// <summary>
    /// Clearing the field lets a later StartWatching create a fresh timer.
    /// </summary>
    public void StopWatching() { poll?.Stop(); poll = null; }

    /// <summary>Fixes the first missing permission, Microphone, from the action row's button, whatever is missing.</summary>
    public void FixMissing()
    {
        if (Missing.Count > 0) Request(Missing[0]);
    }

    /// <summary>Opens the Microphone page of Windows Settings; there is no in-app request to make.</summary>
    public void Request(Kind kind) => OpenSettings(kind);

    /// <summary>Opens Microphone privacy settings for the user to allow it.</summary>
    public void OpenSettings(Kind kind) => links.Open("ms-settings:privacy-microphone");
}
