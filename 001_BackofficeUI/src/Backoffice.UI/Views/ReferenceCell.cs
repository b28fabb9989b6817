using System.Windows.Controls;
using System.Windows.Input;

namespace Backoffice.UI.Views;

/// <summary>Tab or Enter in a line's reference cell looks its product up: the focus moves on (back on Shift+Tab) when it is found and stays on the cell when not.</summary>
public static class ReferenceCell
{
    /// <summary>
    /// Async void so it can serve as a key handler; e.Handled is set before the first await, while
    /// the key is still being routed.
    /// </summary>
    public static async void OnPreviewKeyDown(object sender, KeyEventArgs e, Func<Task<bool>> lookUp)
    {
        if (sender is not TextBox textBox || (e.Key != Key.Tab && e.Key != Key.Enter))
            return;

        e.Handled = true;
        // Shift is read before awaiting, so releasing it during the lookup does not change
        // direction.
        var direction = e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next;
        if (await lookUp())
            textBox.MoveFocus(new TraversalRequest(direction));
        else
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }
}
