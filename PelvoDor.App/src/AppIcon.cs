using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelvoDor.App;

/// <summary>The executable's icon, for the tray and the window.</summary>
public static class AppIcon
{
    private static readonly Uri Source = new("pack://application:,,,/Assets/AppIcon.ico");

    /// <summary>
    /// Decoded on first use, then kept for the process.
    /// </summary>
    private static ImageSource large;

    /// <summary>The largest frame the .ico carries, so it is only ever scaled down.</summary>
    public static ImageSource Large => large ??= LargestFrame();

    private static ImageSource LargestFrame()
    {
        // OnLoad reads the whole image now; the widest frame wins, and ties keep the file's frame
        // order.
        return BitmapDecoder.Create(Source, BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
            .Frames.OrderByDescending(frame => frame.PixelWidth).First();
    }
}
