using System.Windows.Controls;
using System.Windows.Input;

namespace Backoffice.UI.Views;

/// <summary>Tab or Enter in a line's reference cell looks its product up: the focus moves on when it is found and stays on the cell when not.</summary>
public static class ReferenceCell
{
    public static async void OnPreviewKeyDown(object sender, KeyEventArgs e, Func<Task<bool>> lookUp)
    {
        if (sender is not TextBox textBox || (e.Key != Key.Tab && e.Key != Key.Enter))
            return;

        e.Handled = true;
        if (await lookUp())
            textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        else
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }
}
