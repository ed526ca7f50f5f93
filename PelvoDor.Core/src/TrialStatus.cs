namespace PelvoDor.Core;

/// <summary>
/// Where the free AI service stands.
/// </summary>
public abstract record TrialStatus
{
    /// <summary>
    /// Private so the three nested records stay the only cases, which lets Title and Detail treat
    /// anything else as Ended.
    /// </summary>
    private TrialStatus() { }

    /// <summary>There is no trial yet; the free service can be offered.</summary>
    public sealed record Offer(int CallsWaiting) : TrialStatus;

    /// <summary>A trial is running.</summary>
    public sealed record Running(int CallsLeft, int Of) : TrialStatus;

    /// <summary>Every free call has been used.</summary>
    public sealed record Ended : TrialStatus;

    /// <summary>
    /// The status the tray should show, or nothing when the service has nothing to
    /// say - someone is signed in, the provider is not the free one, or there is no
    /// trial and no reason to offer one.
    /// </summary>
    public static TrialStatus? For(AIService service, bool signedIn,
        AccountTrial trial, bool offered, int callsWaiting)
    {
        // Checked first: a signed-in user or their own provider hides even an ended trial.
        if (signedIn || service == AIService.Own)
            return null;

        // Ended is reported before the provider is checked, so it shows under any provider except
        // Own.
        if (trial is { HasEnded: true })
            return new Ended();

        if (trial is not null)
        {
            // A running trial is shown only while the free provider is in use.
            return service != AIService.Lanvovex
                ? null
                : new Running(trial.CallsLeft, trial.Calls);
        }

        if (!offered)
            return null;

        // Also returned with zero calls waiting; Title then shows the general offer text.
        return new Offer(callsWaiting);
    }

    /// <summary>What the tray card says.</summary>
    public string Title => this switch
    {
        Offer { CallsWaiting: > 0 } o => L.T("{0} calls waiting for a transcript",
            o.CallsWaiting),
        Offer => L.T("Transcripts and summaries, free"),
        Running => L.T("Free trial"),
        _ => L.T("Free calls used"),
    };

    /// <summary>What the tray card says after the title.</summary>
    public string Detail => this switch
    {
        Offer => L.T("Try 3 calls free"),
        Running r => L.T("{0} of {1} calls left · Sign in to keep it free",
            r.CallsLeft, r.Of),
        _ => L.T("Sign in: 3 hours a day, free"),
    };

    /// <summary>Whether clicking the status should ask the offer.</summary>
    public bool IsOffer => this is Offer;

    /// <summary>
    /// Whether clicking the status should ask the end-of-trial prompt.
    /// </summary>
    public bool OpensPrompt => this is not Running;
}
