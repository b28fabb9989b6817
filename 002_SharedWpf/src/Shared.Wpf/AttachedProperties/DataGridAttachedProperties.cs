/*
 * Lets XAML attach column definitions, a sort command and a double-click command to a DataGrid.
 * Assigning ColumnsSource rebuilds the grid's columns from column models, and each model builds
 * its own WPF column. Setting SortCommand or DoubleClickCommand hooks one static handler into the
 * matching grid event. That handler reads the command back from the grid when the event fires, so
 * replacing the command needs no rehooking. IsRequired is only stored and has no callback here.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shared.Wpf.Common;

namespace Shared.Wpf.AttachedProperties;

public static class DataGridExtensions
{
    public static readonly DependencyProperty IsRequiredProperty =
            DependencyProperty.RegisterAttached(
        "IsRequired",
        typeof(bool),
        typeof(DataGridExtensions),
        new PropertyMetadata(false)
        );

    public static readonly DependencyProperty ColumnsSourceProperty =
        DependencyProperty.RegisterAttached(
            "ColumnsSource",
            typeof(IEnumerable<DataGridColumnModel>),
            typeof(DataGridExtensions),
            new PropertyMetadata(null, OnColumnsSourceChanged));

    public static readonly DependencyProperty SortCommandProperty =
        DependencyProperty.RegisterAttached(
            "SortCommand",
            typeof(ICommand),
            typeof(DataGridExtensions),
            new PropertyMetadata(null, OnSortCommandChanged));

    public static readonly DependencyProperty DoubleClickCommandProperty =
        DependencyProperty.RegisterAttached(
            "DoubleClickCommand",
            typeof(ICommand),
            typeof(DataGridExtensions),
            new PropertyMetadata(null, OnDoubleClickCommandChanged));

    public static void SetIsRequired(DependencyObject obj, bool value)
    {
        obj.SetValue(IsRequiredProperty, value);
    }

    public static bool GetIsRequired(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsRequiredProperty);
    }

    public static IEnumerable<DataGridColumnModel>? GetColumnsSource(DependencyObject obj)
        => (IEnumerable<DataGridColumnModel>?)obj.GetValue(ColumnsSourceProperty);

    public static void SetColumnsSource(DependencyObject obj, IEnumerable<DataGridColumnModel>? value)
        => obj.SetValue(ColumnsSourceProperty, value);

    public static ICommand? GetSortCommand(DependencyObject obj)
        => (ICommand?)obj.GetValue(SortCommandProperty);

    public static void SetSortCommand(DependencyObject obj, ICommand? value)
        => obj.SetValue(SortCommandProperty, value);

    public static ICommand? GetDoubleClickCommand(DependencyObject obj)
        => (ICommand?)obj.GetValue(DoubleClickCommandProperty);

    public static void SetDoubleClickCommand(DependencyObject obj, ICommand? value)
        => obj.SetValue(DoubleClickCommandProperty, value);

    private static void OnColumnsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
        {
            return;
        }

        // Turned off so generated columns are not added beside the model columns. The collection
        // is read only when the property value is replaced, so adding to the same collection
        // instance later does not rebuild the columns. A null value just clears all columns.
        grid.AutoGenerateColumns = false;
        grid.Columns.Clear();
        foreach (var model in (IEnumerable<DataGridColumnModel>?)e.NewValue ?? [])
        {
            grid.Columns.Add(model.CreateColumn());
        }
    }

    private static void OnSortCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DataGrid grid)
        {
            // Removing the handler before adding it keeps exactly one subscription per grid,
            // however often the command is reassigned.
            grid.Sorting -= DataGrid_Sorting;
            grid.Sorting += DataGrid_Sorting;
        }
    }

    private static void OnDoubleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DataGrid grid)
        {
            grid.MouseDoubleClick -= DataGrid_MouseDoubleClick;
            grid.MouseDoubleClick += DataGrid_MouseDoubleClick;
        }
    }

    private static void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var grid = (DataGrid)sender;
        // With no command the event is left unhandled, so the grid's own sorting runs.
        if (GetSortCommand(grid) is not { } command)
        {
            return;
        }

        // Marking the event handled stops the grid's built-in sort, so only the command acts.
        e.Handled = true;
        // Toggles on each click: ascending becomes descending, while descending or unsorted
        // becomes ascending.
        var direction = e.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        // Clearing every column first leaves the sort arrow only on the clicked column.
        foreach (var column in grid.Columns)
        {
            column.SortDirection = null;
        }

        e.Column.SortDirection = direction;
        // Passed as a tuple, for example ("Name", Ascending); the path is null if the column model
        // left SortMemberPath unset.
        var parameter = (e.Column.SortMemberPath, direction);
        if (command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }

    private static void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var grid = (DataGrid)sender;
        // ContainerFromElement walks up from the clicked element to its row, so a double-click on
        // a header or on empty space finds no row and runs nothing.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(grid, source) is DataGridRow row
            && GetDoubleClickCommand(grid) is { } command
            && command.CanExecute(row.Item))
        {
            command.Execute(row.Item);
        }
    }
}
