using System.Windows;
using System.Windows.Controls;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// A grid of every language the app can be shown in, four per row.
/// </summary>
public partial class LanguageGrid : UserControl
{
	public LanguageGrid()
	{
		InitializeComponent();
	}

	/// <summary>Raised with the chosen language's code when its label is pressed.</summary>
	public event Action<string>? Chosen;

	private void Choose(object sender, RoutedEventArgs e)
	{
		// The sender is the template's button, whose DataContext is the bound LanguageChoice. With
		// no subscribers, nothing happens.
		if (((FrameworkElement)sender).DataContext is LanguageChoice choice)
		{
			Chosen?.Invoke(choice.Code);
		}
	}
}
