/*
 * A DataGrid that reacts to plain Enter or Tab in the last visible column of the last data row. It
 * commits the row, awaits each EndOfLineReachedAsync handler in turn and, if any handler reports
 * that a row was added, moves to the first editable cell of the last row and starts editing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Shared.Wpf.Components;

public class EndOfLineDataGrid : DataGrid
{
    public event Func<Task<bool>>? EndOfLineReachedAsync;

    protected override async void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Handled
            || (e.Key != Key.Enter && e.Key != Key.Tab)
            || Keyboard.Modifiers != ModifierKeys.None
            || EndOfLineReachedAsync is null
            || !IsAtEndOfLine())
        {
            return;
        }

        // Marked handled before any await, while the key is still being routed; the key is
        // swallowed even if the commit then fails.
        e.Handled = true;
        if (!CommitEdit(DataGridEditingUnit.Row, true))
        {
            return;
        }

        var added = false;
        foreach (var handler in EndOfLineReachedAsync.GetInvocationList().Cast<Func<Task<bool>>>())
        {
            // The |= still calls every handler after one has returned true.
            added |= await handler();
        }

        if (added)
        {
            MoveToFirstEditableCellOfLastRow();
        }
    }

    private bool IsAtEndOfLine()
    {
        var lastColumn = Columns.Where(c => c.Visibility == Visibility.Visible).MaxBy(c => c.DisplayIndex);
        return CurrentColumn is not null
            && CurrentColumn == lastColumn
            && CurrentItem is not null
            && Equals(CurrentItem, LastItem());
    }

    private object? LastItem()
    {
        // The new-item placeholder row is skipped.
        return Items.Cast<object>().LastOrDefault(i => i != CollectionView.NewItemPlaceholder);
    }

    private void MoveToFirstEditableCellOfLastRow()
    {
        var item = LastItem();
        var column = Columns.Where(c => !c.IsReadOnly && c.Visibility == Visibility.Visible).MinBy(c => c.DisplayIndex);
        if (item is null || column is null)
        {
            return;
        }

        if (SelectionUnit != DataGridSelectionUnit.Cell)
        {
            SelectedItem = item;
        }

        // Layout is updated so the new row's cell exists before ScrollIntoView and GetCellContent
        // run.
        UpdateLayout();
        ScrollIntoView(item, column);
        CurrentCell = new DataGridCellInfo(item, column);
        (column.GetCellContent(item)?.Parent as DataGridCell)?.Focus();
        BeginEdit();
    }
}
