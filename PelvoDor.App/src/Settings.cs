using System.Windows.Threading;
using PelvoDor.Capture;
using PelvoDor.Core;

namespace PelvoDor.App;

// The app settings behind the settings page.

/// <summary>The settings page's sections, in the order the menu lists them.</summary>
public enum SettingsTab { General, AI, Advanced, Privacy, License }

/// <summary>The settings window: its pages and which of them is shown. The AI page's own services
/// are active only while that page is shown.</summary>
public sealed class SettingsViewModel : Observable
{
    private SettingsTab tab;
    private bool isShown;

    public SettingsViewModel(AppServices services, System.Action relaunch, System.Windows.Threading.Dispatcher dispatcher)
    {
        General = new GeneralSettingsViewModel(services.Recorder, services.Library, services.Language, services.Permissions, relaunch, dispatcher);
        AI = new AISettingsViewModel(services.Library, services.Settings,
            services.Language, services.Http, services.Version, services.Shell, dispatcher);
        Advanced = new AdvancedSettingsViewModel(services.Settings, services.Version,
            services.Updates, services.Recorder, services.Shell);
        License = new LicenseSettingsViewModel(services.Version, services.Shell);
        // Any change on the AI page may change whether its own services should be active.
        AI.PropertyChanged += (_, _) => ActivateOwnServices();
    }

    /// <summary>The General page.</summary>
    public GeneralSettingsViewModel General { get; }

    /// <summary>The AI page.</summary>
    public AISettingsViewModel AI { get; }

    /// <summary>The Advanced page.</summary>
    public AdvancedSettingsViewModel Advanced { get; }

    /// <summary>The License page.</summary>
    public LicenseSettingsViewModel License { get; }

    /// <summary>The menu page being shown.</summary>
    public SettingsTab Tab
    {
        get => tab;
        // Appeared runs only when the tab actually changes; setting the same tab again does
        // nothing.
        set { if (Set(ref tab, value)) { Appeared(); } }
    }

    /// <summary>Whether the window is shown.</summary>
    public bool IsShown
    {
        get => isShown;
        // As with Tab, only a real change of visibility runs Appeared.
        set { if (Set(ref isShown, value)) { Appeared(); } }
    }

    private void ActivateOwnServices()
    {
        // All three must hold. Hiding the window, leaving the AI tab or the page ceasing to be its
        // own each turn both services off.
        bool own = IsShown && Tab == SettingsTab.AI && AI.IsOwn;
        AI.Transcription.IsActive = own;
        AI.Summary.IsActive = own;
    }

    private void Appeared()
    {
        // Runs before the page-specific steps so the services are switched off as well as on,
        // whichever page is now shown.
        ActivateOwnServices();
        if (IsShown && Tab == SettingsTab.General)
        {
            General.Appeared();
        }
        if (IsShown && Tab == SettingsTab.AI)
        {
            // The referral amounts are as of what the server last said; refresh them now the
            // page is open.
            AI.Account.RefreshReferral();
        }
    }
}
