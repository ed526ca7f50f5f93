using System.Windows;

namespace PelvoDor.App;

/// <summary>The settings look (fields, boxes, buttons) for a pane or window, from App.xaml's "SettingsStyles".</summary>
public static class SettingsStyles
{
    /// <summary>Called before InitializeComponent, so the pane's own resources add to these.</summary>
    public static void Use(FrameworkElement element)
        => element.Resources.MergedDictionaries.Add((ResourceDictionary)Application.Current.FindResource("SettingsStyles"));
}
