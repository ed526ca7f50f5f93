using System.Windows;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>The direction the app's language reads in, chosen once at start for every window.</summary>
public static class TextDirection
{
    public static FlowDirection Interface { get; private set; } = FlowDirection.LeftToRight;

    public static void Use(string language)
        => Interface = AppLanguage.IsRightToLeft(language) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public static void Apply(FrameworkElement element) => element.FlowDirection = Interface;
}
