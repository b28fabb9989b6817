/*
 * When BindDataContext is set to true on a DataGridRow, replaces a TreeGridElement data context
 * with that element's DataItem. It repeats this each time the row's data context changes again.
 */
using System.Windows;
using System.Windows.Controls;
using Shared.Wpf.Components;

namespace Shared.Wpf.Behaviors;

public static class DataGridRowHelper
{
    public static readonly DependencyProperty BindDataContextProperty =
        DependencyProperty.RegisterAttached(
            "BindDataContext",
            typeof(bool),
            typeof(DataGridRowHelper),
            new PropertyMetadata(false, OnBindDataContextChanged));

    public static bool GetBindDataContext(DependencyObject obj)
        => (bool)obj.GetValue(BindDataContextProperty);

    public static void SetBindDataContext(DependencyObject obj, bool value)
        => obj.SetValue(BindDataContextProperty, value);

    private static void OnBindDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true on a DataGridRow acts; other targets and values are ignored.
        if (d is DataGridRow row && e.NewValue is true)
        {
            row.DataContextChanged += Row_DataContextChanged;
            UpdateRowDataContext(row);
        }
    }

    private static void Row_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            UpdateRowDataContext(row);
        }
    }

    private static void UpdateRowDataContext(DataGridRow row)
    {
        if (row.DataContext is TreeGridElement treeRow)
        {
            // This assignment raises DataContextChanged again. The handler then sees the DataItem
            // and stops there unless the DataItem is itself a TreeGridElement.
            row.DataContext = treeRow.DataItem;
        }
    }
}
