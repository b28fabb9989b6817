using System.Windows;
using System.Windows.Controls;

namespace Shared.Wpf.Common;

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
