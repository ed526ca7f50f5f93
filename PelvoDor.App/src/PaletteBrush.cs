using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PelvoDor.App;

/// <summary>
/// Turns a palette key into its brush, the application resource named
/// "Palette." followed by the key. An unknown key reads transparent rather
/// than failing.
/// </summary>
public sealed class PaletteBrush : IValueConverter
{
    /// <summary>
    /// Looks only in application resources. A missing key returns null and falls to transparent, as
    /// does a value that is not a string. For example, "Match" reads "Palette.Match".
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key && Application.Current.Resources[$"Palette.{key}"] is Brush brush ? brush : Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object? parameter,
        CultureInfo culture) => DependencyProperty.UnsetValue;
}
