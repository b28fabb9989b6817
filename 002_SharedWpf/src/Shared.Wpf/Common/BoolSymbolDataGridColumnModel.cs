/*
 * Builds a display-only template column whose centered TextBlock shows one symbol by default and a
 * different one when the bound value is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Shared.Wpf.Common;

public class BoolSymbolDataGridColumnModel : DataGridColumnModel
{
    public string Binding { get; set; } = string.Empty;

    public override DataGridColumn CreateColumn()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextProperty, "\u2718"));
        // Only true switches the symbol; null and false keep the default one.
        var trigger = new DataTrigger { Binding = new Binding(Binding), Value = true };
        trigger.Setters.Add(new Setter(TextBlock.TextProperty, "\u2714"));
        style.Triggers.Add(trigger);

        // The TextBlock is built from a factory, so each cell gets its own instance.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(FrameworkElement.StyleProperty, style);
        text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);

        // When no SortMemberPath is set, sorting uses the Binding path.
        return new DataGridTemplateColumn
        {
            Header = Header,
            Width = ConvertToDataGridLength(Width),
            CanUserSort = IsSortable,
            SortMemberPath = SortMemberPath ?? Binding,
            CellTemplate = new DataTemplate { VisualTree = text }
        };
    }
}
