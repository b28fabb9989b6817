/*
 * Builds a DataGridTextColumn bound to the Binding path and styles its display TextBlock with the
 * chosen alignments.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Shared.Wpf.Common;

public class TextDataGridColumnModel : DataGridColumnModel
{
    public string Binding { get; set; } = string.Empty;
    public ColumnHorizontalAlignment HorizontalAlignment { get; set; } = ColumnHorizontalAlignment.Stretch;
    public ColumnTextAlignment TextAlignment { get; set; } = ColumnTextAlignment.Left;

    public override DataGridColumn CreateColumn()
    {
        var style = new Style(typeof(TextBlock));
        // The value is converted by name, so each ColumnHorizontalAlignment member needs a
        // System.Windows.HorizontalAlignment member of the same name; otherwise Enum.Parse throws
        // when the column is created. For example, Stretch maps to Stretch.
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty,
            Enum.Parse<System.Windows.HorizontalAlignment>(HorizontalAlignment.ToString())));
        // The same name-based mapping applies here; the default Left becomes TextAlignment.Left.
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,
            Enum.Parse<System.Windows.TextAlignment>(TextAlignment.ToString())));

        // ElementStyle styles only the display TextBlock, not the editor.
        return new DataGridTextColumn
        {
            Header = Header,
            Binding = new Binding(Binding),
            Width = ConvertToDataGridLength(Width),
            CanUserSort = IsSortable,
            SortMemberPath = SortMemberPath ?? Binding,
            ElementStyle = style
        };
    }
}
