using System.Windows.Controls;

namespace Backoffice.UI.Views;

/// <summary>The top bar of a detail window, bound to its view model's New, Save, Duplicate, Delete, navigation and Cancel commands.</summary>
public partial class DetailToolBar : ToolBar
{
    /// <summary>
    /// All content and bindings come from the markup; nothing is wired here.
    /// </summary>
    public DetailToolBar()
    {
        InitializeComponent();
    }
}
