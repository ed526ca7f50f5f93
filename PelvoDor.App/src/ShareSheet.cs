using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using PelvoDor.Core;
using Windows.ApplicationModel.DataTransfer;

namespace PelvoDor.App;

/// <summary>The Windows share sheet, offered text from one of the app's windows.</summary>
public static class ShareSheet
{
    // Each window is connected once; a second handler would fill the same request twice.
    private static readonly HashSet<nint> Prepared = [];
    private static IAppLog log = NoLog.Instance;
    private static (string Title, string Text)? offered;

    /// <summary>Connects a window to the share sheet once it has a handle.</summary>
    public static void Prepare(Window window, IAppLog appLog)
    {
        log = appLog;
        Connect(new WindowInteropHelper(window).Handle);
    }

    /// <summary>Opens the share sheet over <paramref name="owner"/> with <paramref name="text"/>.</summary>
    public static void Show(Window owner, string title, string text)
    {
        var handle = new WindowInteropHelper(owner).Handle;
        if (!Connect(handle)) return;
        // ShowShareUIForWindow takes no data; Windows asks for it afterwards, through Offer.
        offered = (title, text);
        try { DataTransferManagerInterop.ShowShareUIForWindow(handle); }
        catch (Exception failure) when (failure is COMException or InvalidOperationException)
        {
            log.Write("share: " + Log.Describe(failure));
        }
    }

    private static bool Connect(nint handle)
    {
        // A window that hasn't been shown yet has no handle.
        if (handle == 0) return false;
        if (Prepared.Contains(handle)) return true;
        try
        {
            DataTransferManagerInterop.GetForWindow(handle).DataRequested += Offer;
            Prepared.Add(handle);
            return true;
        }
        catch (Exception failure) when (failure is COMException or InvalidOperationException or TypeLoadException)
        {
            // Windows before the share sheet, or a window it refuses.
            log.Write("share unavailable: " + Log.Describe(failure));
            return false;
        }
    }

    private static void Offer(DataTransferManager sender, DataRequestedEventArgs request)
    {
        if (offered is not { } item) return;
        request.Request.Data.Properties.Title = item.Title;
        request.Request.Data.SetText(item.Text);
    }
}
