using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelvoDor.App;

/// <summary>
/// The library's list of calls. Tracks the view model's current selection and
/// slides the selected row into view once its container exists.
/// </summary>
public partial class CallListView : UserControl
{
    public CallListView()
    {
        InitializeComponent();

        // The view's DataContext may arrive after construction: attach when it
        // arrives, re-attach if it is ever swapped.
        DataContextChanged += (_, _) => Watch();
    }

    /// <summary>
    /// Throws if DataContext is not a LibraryViewModel; the event handlers below rely on that.
    /// </summary>
    LibraryViewModel Library => (LibraryViewModel)DataContext;

    LibraryViewModel? watched;

    /// <summary>
    /// Unhooks the previous view model before hooking the new one. A swapped DataContext then stops
    /// sending selection changes here, and repeated calls never subscribe twice.
    /// </summary>
    void Watch()
    {
        if (watched != null) watched.PropertyChanged -= SelectionChanged;
        watched = DataContext as LibraryViewModel;
        if (watched != null) watched.PropertyChanged += SelectionChanged;
    }

    void SelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        if (change.PropertyName != nameof(LibraryViewModel.Selection)) return;
        // A null selection has no row to scroll to.
        if (watched?.Selection is not { } id) return;

        // The mutation may have just added this row's container, so wait for
        // layout before asking the panel about it.
        Dispatcher.BeginInvoke(() =>
        {
            // The row is looked up again by id when the callback runs. If it was removed by then,
            // nothing is scrolled. Items that are not CallRowModel are skipped.
            CallRowModel? row = watched!.Rows.OfType<CallRowModel>().FirstOrDefault(listed => listed.Id == id);
            if (row != null)
                (RowList.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement)?.BringIntoView();
        });
    }

    void ChooseCall(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is CallRowModel row) Library.Choose(row);

        // Move keyboard focus off the button that was clicked, back into the
        // list.
        Scroller.Focus();
    }

    void OpenRowMenu(object sender, ContextMenuEventArgs e)
    {
        // A row's actions menu, built on the button at the moment it opens so
        // it reflects that row's current state and kind.
        if (sender is not Button button || button.DataContext is not CallRowModel row) return;
        button.ContextMenu = RecordingMenu.Build(Library, row.Recording);
    }

    void ShowLive(object sender, RoutedEventArgs e) => Library.ShowLive();

    void ClearSearch(object sender, RoutedEventArgs e)
    {
        // Cleared through the view model so the two-way binding empties the box as well.
        Library.SearchText = "";
        Search.Focus();
    }

    void ListKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed in the search box belong to the box, above all Delete.
        if (Keyboard.FocusedElement is TextBox) return;

        // Marking the arrow keys handled stops the ScrollViewer from also scrolling by itself, so
        // only the selection moves.
        switch (e.Key)
        {
            case Key.Down:
                Library.Move(1);
                e.Handled = true;
                break;
            case Key.Up:
                Library.Move(-1);
                e.Handled = true;
                break;
            case Key.Delete:
                Library.DeleteSelected();
                e.Handled = true;
                break;
        }
    }
}
