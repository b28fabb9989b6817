/*
 * Describes a combo-box column and builds a DataGridComboBoxColumn from it, taking header, width
 * and sorting from the base model.
 */
using System.Collections;
using System.Windows.Controls;
using System.Windows.Data;

namespace Shared.Wpf.Common;

public class ComboBoxDataGridColumnModel : DataGridColumnModel
{
    public required IEnumerable ItemsSource { get; set; }
    public required string DisplayMemberPath { get; set; }
    public required string SelectedItemBinding { get; set; }
    public required string SelectedValuePath { get; set; }
    public required string SelectedValueBinding { get; set; }

    public override DataGridColumn CreateColumn()
    {
        // The two binding strings become binding paths on the row item, while DisplayMemberPath
        // and SelectedValuePath apply to the ItemsSource entries.
        return new DataGridComboBoxColumn
        {
            Header = Header,
            ItemsSource = ItemsSource,
            DisplayMemberPath = DisplayMemberPath,
            SelectedItemBinding = new Binding(SelectedItemBinding),
            SelectedValuePath = SelectedValuePath,
            SelectedValueBinding = new Binding(SelectedValueBinding),
            Width = ConvertToDataGridLength(Width),
            CanUserSort = IsSortable,
            SortMemberPath = SortMemberPath
        };
    }
}
