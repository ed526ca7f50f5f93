using System.Threading;

namespace PelvoDor.App;

/// <summary>
/// One running copy per user session: the first launch claims it, later launches ask that copy to
/// show itself and quit.
/// </summary>
public sealed class OnlyCopy : IDisposable
{
    private const string ClaimName = @"Local\PelvoDor.OnlyCopy";
    private const string ShowName = @"Local\PelvoDor.Show";

    private readonly Mutex claim;
    private readonly EventWaitHandle show;
    private readonly RegisteredWaitHandle watching;

    private OnlyCopy(Mutex claim, EventWaitHandle show, Action shown)
    {
        this.claim = claim;
        this.show = show;
        watching = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => shown(), null, Timeout.Infinite, false);
    }

    /// <summary>
    /// The claim, or null when another copy holds it. <paramref name="shown"/> runs on a pool
    /// thread whenever another launch asks this copy to show itself.
    /// </summary>
    public static OnlyCopy? Claim(Action shown)
    {
        var claim = new Mutex(true, ClaimName, out var createdNew);
        if (!createdNew)
        {
            claim.Dispose();
            return null;
        }
        return new OnlyCopy(claim, new EventWaitHandle(false, EventResetMode.AutoReset, ShowName), shown);
    }

    /// <summary>Signals the copy holding the claim; nothing happens when there is none.</summary>
    public static void AskTheRunningCopyToShow()
    {
        if (EventWaitHandle.TryOpenExisting(ShowName, out var show))
            using (show)
                show.Set();
    }

    public void Dispose()
    {
        watching.Unregister(null);
        show.Dispose();
        claim.ReleaseMutex();
        claim.Dispose();
    }
}
