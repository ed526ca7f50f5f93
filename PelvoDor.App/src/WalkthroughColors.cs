using System.Windows;
using System.Windows.Media;

namespace PelvoDor.App;

/// <summary>
/// The walkthrough's own mark colours, light or dark following the app's palette.
/// </summary>
public static class WalkthroughColors
{
    // (name, light, dark) as 0xRRGGBB.
    private static readonly (string Name, uint Light, uint Dark)[] Colors =
    {
        ("Record",     0xC02E26, 0xFF7A70),
        ("Orange",     0xB25E14, 0xF0A35E),
        ("OrangeTint", 0xFDF1E6, 0x45331F),
        ("Blue",       0x1F5E86, 0x7DB8E0),
        ("BlueTint",   0xE6F2F9, 0x1F3542),
    };

    /// <summary>
    /// This reads Palette.IsDark, so Palette.Apply must run first. For example, 0xC02E26 gives red
    /// 0xC0, green 0x2E and blue 0x26. The byte casts keep only the low 8 bits.
    /// </summary>
    public static void Apply(ResourceDictionary resources)
    {
        foreach (var (name, light, dark) in Colors)
        {
            uint hex = Palette.IsDark ? dark : light;
            var brush = new SolidColorBrush(Color.FromRgb((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex));
            brush.Freeze();
            resources[$"Walkthrough.{name}"] = brush;
        }
    }
}
