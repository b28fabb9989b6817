/*
 * Turns a TextBox into a touch-style input field through attached properties. Setting
 * IsKeyboardEnabled to true makes the box read-only and takes over its mouse presses. Each press,
 * unless it lands on a Button inside the box's visual tree, opens a modal dialog once queued input
 * work has run. A Digits input scope gets the numeric keypad and anything else gets the on-screen
 * keyboard. Title supplies the dialog caption, and text from an accepted dialog is written back
 * into the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Shared.Wpf.Dialogs;
using WindowsInput;
using WindowsInput.Native;

namespace Shared.Wpf.Behaviors;

public static class KeyboardSupport
{
    /// <summary>
    /// Read each time a dialog opens, so changing it affects only the next dialog. Its default is
    /// an empty string.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.RegisterAttached(
            "Title",
            typeof(string),
            typeof(KeyboardSupport),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsKeyboardEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsKeyboardEnabled",
            typeof(bool),
            typeof(KeyboardSupport),
            new PropertyMetadata(false, OnIsKeyboardEnabledChanged));

    public static string GetTitle(DependencyObject obj)
    {
        return (string)obj.GetValue(TitleProperty);
    }

    public static void SetTitle(DependencyObject obj, string value)
    {
        obj.SetValue(TitleProperty, value);
    }

    public static bool GetIsKeyboardEnabled(DependencyObject obj)
    {
        return (bool)obj.GetValue(IsKeyboardEnabledProperty);
    }

    public static void SetIsKeyboardEnabled(DependencyObject obj, bool value)
    {
        obj.SetValue(IsKeyboardEnabledProperty, value);
    }

    /// <summary>
    /// Only TextBox targets react; the property is ignored on other elements. The callback fires
    /// only when the value actually changes, so setting true twice does not attach the handler
    /// twice.
    /// </summary>
    private static void OnIsKeyboardEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            // Read-only blocks direct typing, so the text changes only through the dialogs below.
            textBox.IsReadOnly = true;
            textBox.PreviewMouseDown += TextBox_PreviewMouseDown;
        }
        else
        {
            textBox.PreviewMouseDown -= TextBox_PreviewMouseDown;
        }
    }

    private static void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Presses that start inside a Button in the TextBox's template pass through untouched, so
        // that button keeps working.
        if (e.OriginalSource is DependencyObject source
            && FindAncestor<Button>(source) is not null)
        {
            return;
        }

        // Marking the press handled stops the TextBox from processing it itself.
        e.Handled = true;

        // A missing InputScope or Names collection falls back to false, which selects the full
        // keyboard.
        var isDigitsInput = textBox
            .InputScope?.Names?.Cast<InputScopeName>()
            .Any(n => n.NameValue ==
                      InputScopeNameValue.Digits)
            ?? false;

        // Background priority runs below input priority, so the current mouse press finishes
        // processing before ShowDialog blocks.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (isDigitsInput)
            {
                ShowNumericKeypad(textBox);
            }
            else
            {
                ShowOnScreenKeyboard(textBox);
            }

            textBox.Focusable = true;
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void ShowNumericKeypad(TextBox textBox)
    {
        NumericKeypadDialog dialog = new(textBox.Text, GetTitle(textBox));

        if (dialog.ShowDialog() == true)
        {
            // Only a true result is applied; a cancelled or closed dialog leaves the text
            // unchanged.
            textBox.Text = dialog.Result;
        }

        textBox.Focus();
    }

    private static void ShowOnScreenKeyboard(TextBox textBox)
    {
        OnScreenKeyboardDialog dialog = new(textBox.Text, GetTitle(textBox));

        if (dialog.ShowDialog() == true)
        {
            // Focus is restored before the text is set and Return is simulated, so the injected
            // key reaches this TextBox and any Enter handling bound to it runs. The numeric keypad
            // path sends no Return.
            textBox.Focus();
            textBox.Text = dialog.Result;
            SendKey(VirtualKeyCode.RETURN);
        }

        textBox.Focus();
    }

    private static void SendKey(VirtualKeyCode key)
    {
        // Injects a real system-level key press, which is delivered to whatever element currently
        // has keyboard focus.
        new InputSimulator().Keyboard.KeyPress(key);
    }

    /// <summary>
    /// Checks the start element itself first, then walks visual parents. GetParent throws for
    /// elements that are not Visual or Visual3D; the catch turns that into no match, so null is
    /// returned.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            try
            {
                current = VisualTreeHelper.GetParent(current);
            }
            catch
            {
                current = null;
            }
        }

        return null;
    }
}
