using System.Windows;
using System.Windows.Controls;

namespace PelvoDor.App;

/// <summary>
/// The window's left column: record, the month grid and filters, the live card, the list of calls,
/// the permissions and the account.
/// </summary>
public partial class SidebarView : UserControl
{
    public SidebarView() => InitializeComponent();

    private LibraryViewModel Library => (LibraryViewModel)DataContext;

    private void ToggleRecording(object sender, RoutedEventArgs e) => Library.Recorder.Toggle();

    private void PreviousMonth(object sender, RoutedEventArgs e) => Library.ShiftMonth(-1);

    private void NextMonth(object sender, RoutedEventArgs e) => Library.ShiftMonth(1);

    private void ShowToday(object sender, RoutedEventArgs e) => Library.SelectToday();

    private void ChooseDay(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DayCellModel cell) Library.Select(cell.Date);
    }

    private void ToggleChip(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is FilterChipModel chip) Library.Toggle(chip);
    }

    private void ClearFilters(object sender, RoutedEventArgs e) => Library.ClearFilters();

    private void OpenAccount(object sender, RoutedEventArgs e) => Library.OpenAccount();
}
