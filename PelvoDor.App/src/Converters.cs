using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// Shows an element while its condition holds, or while it does not when
/// Inverted.
/// </summary>
public sealed class ShownWhen : IValueConverter
{
    public bool Inverted { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A string condition reads as has-text.
        bool shown = value switch
        {
            bool flag => flag,
            string text => text.Length > 0,
            null => false,
            _ => true,
        };
        // Acts as an exclusive or: true with Inverted false shows the element, and true with
        // Inverted true hides it.
        return shown != Inverted ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => DependencyProperty.UnsetValue;
}

/// <summary>Inverts a bool; anything that is not true converts to true.</summary>
public sealed class Negated : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is not true;

    /// <summary>
    /// Negates on the way back as well, so null or false becomes true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => value is not true;
}

/// <summary>
/// Maps a peak level to the width of a meter bar, across the top 60 dB.
/// </summary>
public sealed class LevelWidth : IValueConverter
{
    public double Full { get; set; } = 100;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed float counts; a double or anything else reads as silence.
        float level = value is float peak ? peak : 0f;
        // Zero or negative levels become -100 dB, which the clamp turns into an empty bar. For
        // example, 0.5 is about -6 dB, giving 0.9 × 100 = 90. 0.001 is -60 dB, giving 0, and
        // levels above 1 clamp to Full.
        double db = level > 0 ? 20 * Math.Log10(level) : -100;
        return Math.Clamp((db + 60) / 60, 0, 1) * Full;
    }

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => DependencyProperty.UnsetValue;
}

/// <summary>An amount of Lanvovex credit, written as the rest of the app writes it.</summary>
public sealed class AsCredit : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double amount ? LanvovexAccount.Credit(amount) : "";

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => DependencyProperty.UnsetValue;
}
