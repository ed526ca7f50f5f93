using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace PelvoDor.App;

/// <summary>
/// One colour scheme for every window, so a named colour means the same thing everywhere rather
/// than each window choosing its own shade.
/// </summary>
public static class Palette
{
    /// <summary>
    /// Follows the Windows app theme rather than keeping its own switch.
    /// </summary>
    public static bool IsDark { get; private set; }

    /// Reacts to the OS switching appearance while the app is running, not only at launch.
    public static void Follow(Application application)
    {
        // This runs first, so IsDark and every colour exist before any window reads them.
        Apply(application.Resources);
        SystemEvents.UserPreferenceChanged += (_, change) =>
        {
            // A theme switch is reported under General. Other categories are ignored.
            if (change.Category != UserPreferenceCategory.General) return;
            // The event may arrive off the UI thread, so the work is marshalled onto the
            // application's dispatcher. General also fires for unrelated settings. Comparing with
            // IsDark skips re-applying when the theme has not changed.
            application.Dispatcher.BeginInvoke(() => { if (SystemIsDark() != IsDark) Apply(application.Resources); });
        };
    }

    // (name, light, dark) as 0xRRGGBB.
    private static readonly (string Name, uint Light, uint Dark)[] Colors =
    {
        ("Canvas",        0xFBFAF8, 0x1F1E1C),
        ("Sidebar",       0xF0EEEA, 0x262521),
        ("Card",          0xFFFFFF, 0x2C2B28),
        ("Border",        0xE3E0DA, 0x3D3B37),
        ("Fill",          0xF2F0EC, 0x363430),
        ("Track",         0xECE9E3, 0x3A3835),
        ("Ink",           0x1D1B18, 0xEDEAE4),
        ("Secondary",     0x5F5A52, 0xA9A39A),
        ("Tertiary",      0x6B665E, 0x8F8980),
        ("Strong",        0x1D1B18, 0xEDEAE4),
        ("OnStrong",      0xFFFFFF, 0x1D1B18),
        ("Record",        0xD6342C, 0xD6342C),  // same in both
        ("RecordInk",     0xB52A23, 0xFF7A70),
        ("RecordTint",    0xFBE9E7, 0x4A2522),
        ("Accent",        0x2F6BD8, 0x5B8DEF),
        ("AccentTint",    0xEEF3FC, 0x243451),
        ("Good",          0x2E7D46, 0x5FC07F),
        ("GoodTint",      0xEAF4EC, 0x21382A),
        ("You",           0x2F5FB8, 0x7FA5EA),
        ("Them",          0x9A4A0B, 0xE8A15F),
        ("YouWave",       0x2F6BD8, 0x5B8DEF),
        ("ThemWave",      0xD9731F, 0xE8914A),
        ("Match",         0xFBE7A1, 0x5C4B17),
        ("CurrentMatch",  0xF6C453, 0x9A7316),
    };

    public static void Apply(ResourceDictionary resources)
    {
        IsDark = SystemIsDark();
        foreach (var (name, light, dark) in Colors)
        {
            uint hex = IsDark ? dark : light;
            var colour = FromHex(hex);
            // Every colour is stored twice: as a Color under "Palette.Name.Color" and as a brush
            // under "Palette.Name". Replacing the entries updates DynamicResource users.
            resources[$"Palette.{name}.Color"] = colour;
            resources[$"Palette.{name}"] = Frozen(colour);
        }
    }

    /// <summary>
    /// This reads only application-level resources. An unknown name yields null.
    /// </summary>
    public static Brush Brush(string name) => (Brush)Application.Current.Resources[$"Palette.{name}"];

    /// The same tag always gets the same colour.
    public static Brush TagBrush(string tag)
    {
        int h = 0;
        // Addition binds tighter than &, so the hash is masked to 0 through 65535. This keeps it
        // from overflowing or going negative, and the modulo stays a valid index. Lower-casing
        // makes tags that differ only in case get the same colour. For example, "ab" gives 97 and
        // then 97*31+98 = 3105, and 3105 % 9 = 0, the first colour. An empty tag also gets the
        // first colour.
        foreach (var rune in tag.ToLowerInvariant().EnumerateRunes()) h = h * 31 + rune.Value & 0xFFFF;
        return Frozen(FromHex(TagColors[h % TagColors.Length]));
    }

    private static readonly uint[] TagColors =
    {
        0x2F6BD8, 0xC2410C, 0xD9731F, 0x7C4DBA, 0x8A6D3B, 0x0F8B8D, 0x4B5563, 0x2E9E55, 0xDB2777,
    };

    private static Color FromHex(uint hex) =>
        Color.FromRgb((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

    /// <summary>
    /// A frozen brush cannot change and can be shared across threads.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A missing key, a missing value, a non-integer value or a read error all count as light.
    /// </summary>
    private static bool SystemIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // 0 = dark apps, 1 = light apps.
            return key?.GetValue("AppsUseLightTheme") is int lightTheme && lightTheme == 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or System.IO.IOException) { return false; }
    }
}
