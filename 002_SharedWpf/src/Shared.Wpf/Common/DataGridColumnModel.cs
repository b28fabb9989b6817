/*
 * Base for the column descriptions that ColumnsSource turns into grid columns, plus two alignment
 * enums.
 */
using System.Windows;
using System.Windows.Controls;

namespace Shared.Wpf.Common;

public abstract class DataGridColumnModel
{
    public string Header { get; set; } = string.Empty;
    public string Width { get; set; } = "Auto";
    public bool IsSortable { get; set; }
    public string? SortMemberPath { get; set; }

    public abstract DataGridColumn CreateColumn();

    protected static DataGridLength ConvertToDataGridLength(string width)
    {
        // A blank width gives Auto; other text such as "*", "2*" or "120" is parsed with the
        // invariant culture by DataGridLengthConverter.
        return string.IsNullOrWhiteSpace(width)
            ? DataGridLength.Auto
            : (DataGridLength)new DataGridLengthConverter().ConvertFromInvariantString(width)!;
    }
}

public enum ColumnHorizontalAlignment
{
    Left,
    Center,
    Right,
    Stretch
}

public enum ColumnTextAlignment
{
    Left,
    Center,
    Right,
    Justify
}
