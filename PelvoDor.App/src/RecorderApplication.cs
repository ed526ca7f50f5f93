/*
 * Drives the free-calls and invitation prompts, the onboarding guide, the first window at launch
 * and relaunching the app. Library and account events are re-queued on the dispatcher before they
 * reach the prompt logic. The library receives whether a recording runs and whether onboarding is
 * in progress. The guide keeps its flow and window in paired fields, which are cleared together
 * when that window closes. A relaunch hands the single-instance claim to a new process before this
 * one quits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelvoDor.Core;

namespace PelvoDor.App;

public partial class RecorderApplication
{
    private void WatchFreeCalls()
    {
        if (services == null) return;
        var library = services.Library;
        // Each handler hops onto the UI thread. The prompt is also checked once right away.
        library.Account.Changed += () => Dispatcher.BeginInvoke(() => PromptForFreeCalls());
        library.TranscribedWithAccount += _ => Dispatcher.BeginInvoke(SuggestInvitingSoon);
        library.Changed += () => Dispatcher.BeginInvoke(LibraryChanged);
        PromptForFreeCalls();
    }

    /// <summary>
    /// Onboarding counts as in progress while the guide is visible, before the services exist, or
    /// until the done flag is set in settings.
    /// </summary>
    private bool IsOnboarding
        => onboardingWindow is { IsVisible: true } || services == null || !services.Settings.GetBool(OnboardingFlow.DoneKey);

    private void PromptForFreeCalls(string? saved = null)
    {
        if (services == null) return;
        services.Library.PromptForFreeCalls(services.Recorder.IsRecording, IsOnboarding, saved);
    }

    private void LibraryChanged()
    {
        if (services == null) return;
        var prompt = services.Library.TrialPrompt;
        // A prompt is new only if it is not automatic and is not the same object as last time.
        // promptOpenedFor is updated even when nothing is shown, so one prompt never reopens the
        // window.
        var isNew = prompt != null && !prompt.IsAutomatic && !ReferenceEquals(prompt, promptOpenedFor);
        promptOpenedFor = prompt;
        if (isNew) ShowFreeCallsPrompt();
    }

    private void ShowFreeCallsPrompt()
    {
        // While the guide is visible, the main window stays behind it.
        if (onboardingWindow is not { IsVisible: true }) OpenMainWindow();
    }

    private void SuggestInvitingSoon() => _ = SuggestInviting();

    private async Task SuggestInviting()
    {
        if (services == null) return;
        var account = services.Account;
        // The first check assumes invites are open, which avoids a needless referral refresh. The
        // second uses the refreshed answer, and the prompt is marked shown before the banner.
        if (!InvitePrompt.IsDue(account.IsSignedIn, Settings, true)) return;
        await account.RefreshReferralAsync();
        if (!InvitePrompt.IsDue(account.IsSignedIn, Settings, account.InvitesAreOpen)) return;
        InvitePrompt.MarkShown(Settings);
        banner.Show(new Banner(Glyph.Invite, "Accent", L.T("Like the transcript?"),
            L.T("Invite a friend: you both get free credit."), L.T("Invite"), () => OpenSettings(SettingsTab.AI))
            { DetailLines = 2 }, 12);
    }

    /// <summary>
    /// Does nothing when the current application is not of this type.
    /// </summary>
    public static void Relaunch() => (Current as RecorderApplication)?.RelaunchNow();

    /// Opens the guide, or brings it to the front when it is already open.
    public void ShowOnboarding()
    {
        if (services == null) return;
        if (onboardingWindow is { } open) { open.Activate(); return; }
        var flow = new OnboardingFlow(services, Relaunch, Dispatcher);
        // Rerunning the guide after it was completed starts from the current settings.
        if (services.Settings.GetBool(OnboardingFlow.DoneKey)) flow.KeepCurrentSettings();
        flow.Finish = FinishOnboarding;
        var window = new OnboardingWindow(flow);
        window.Closed += (_, _) =>
        {
            flow.Dispose();
            // The flow is always disposed, but the fields are cleared only if they still refer to
            // this window, so an older window closing cannot clear a newer guide.
            if (onboardingWindow != window) return;
            onboardingWindow = null;
            onboardingFlow = null;
        };
        onboardingFlow = flow;
        onboardingWindow = window;
        window.Show();
    }

    /// The first window at launch: the guide when it is due, otherwise the
    /// main window unless the app was started hidden.
    private void ShowFirstWindow(System.Collections.Generic.IReadOnlyList<string> arguments)
    {
        if (services == null || window == null) return;
        // Precedence: the guide, then the after-update restore, then a hidden start, then the main
        // window.
        if (OnboardingFlow.IsDue(services.Settings)) { ShowOnboarding(); return; }
        if (AppLaunch.Has(arguments, AppLaunch.AfterUpdate)) { RestoreWindowAfterUpdate(); return; }
        if (StartsHidden(arguments)) return;
        var offering = LanguageOffer.IsDue(services.Settings, services.Language.Chosen);
        window.IsOfferingLanguage = offering;
        OpenMainWindow();
        // The language dialog is queued so it opens after the main window has shown.
        // IsOfferingLanguage stays set until that dialog closes.
        if (offering) Dispatcher.BeginInvoke(OfferLanguage);
    }

    private void OfferLanguage()
    {
        if (services == null || window == null) return;
        // ShowDialog blocks until the dialog closes, and the offer is marked made whatever the
        // choice.
        new LanguageOfferWindow(services.Recorder, services.Language, Relaunch) { Owner = window }.ShowDialog();
        LanguageOffer.MarkMade(services.Settings);
        window.IsOfferingLanguage = false;
    }

    private void FinishOnboarding()
    {
        if (services == null || onboardingFlow is not { } flow) return;
        // Setup is applied before the guide window closes, and its Closed handler then clears
        // onboardingFlow.
        OnboardingSetup.Apply(flow, services.Recorder, services.Settings);
        onboardingWindow?.Close();
        OpenMainWindow();
        PromptForFreeCalls();
    }

    /// Starts a new copy of the app and quits this one.
    private void RelaunchNow()
    {
        if (relaunching || Environment.ProcessPath is not { } path) return;
        relaunching = true;
        try
        {
            // The claim is released before the new process starts, so that process can take it
            // instead of asking this copy to show.
            onlyCopy?.Dispose();
            onlyCopy = null;
            // The returned process handle is not needed, so it is disposed at once.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception bad) when (bad is System.ComponentModel.Win32Exception or InvalidOperationException
                                        or System.ApplicationException or System.IO.IOException)
        {
            // On failure the flag is reset and the claim taken back, so a later request can try
            // again and a later launch still finds this copy. The app quits only after the start
            // succeeded.
            relaunching = false;
            onlyCopy = OnlyCopy.Claim(() => Dispatcher.BeginInvoke(ShowForAnotherLaunch));
            services?.Log.Write($"relaunch failed: {Log.Describe(bad)}");
            return;
        }
        Quit();
    }
}
