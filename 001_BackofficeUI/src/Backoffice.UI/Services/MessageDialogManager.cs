/*
 * Shows a message box for the app-level dialog enums: it maps the icon and button set to WPF
 * types, shows the box on the UI thread and maps the answer back.
 */
using System.Windows;
using Shared.Client.Enums;
using Shared.Client.Interfaces;

namespace Backoffice.UI.Services;

public class MessageDialogManager : IMessageDialogManager
{
    public MessageDialogResult Show(string message, string caption, MessageDialogButton button = MessageDialogButton.OK, MessageDialogIcon icon = MessageDialogIcon.None)
    {
        // Success has no WPF image of its own, so it shows as Information; unlisted values show no
        // image.
        var image = icon switch
        {
            MessageDialogIcon.Information or MessageDialogIcon.Success => MessageBoxImage.Information,
            MessageDialogIcon.Question => MessageBoxImage.Question,
            MessageDialogIcon.Warning => MessageBoxImage.Warning,
            MessageDialogIcon.Error => MessageBoxImage.Error,
            _ => MessageBoxImage.None
        };
        // Any value other than OKCancel or YesNo, including OK, gets the plain OK button.
        var buttons = button switch
        {
            MessageDialogButton.OKCancel => MessageBoxButton.OKCancel,
            MessageDialogButton.YesNo => MessageBoxButton.YesNo,
            _ => MessageBoxButton.OK
        };
        // Invoke blocks until the box closes, so this works from background threads too.
        var result = Application.Current.Dispatcher.Invoke(() => MessageBox.Show(message, caption, buttons, image));
        // Results outside the four listed map to None.
        return result switch
        {
            MessageBoxResult.OK => MessageDialogResult.OK,
            MessageBoxResult.Cancel => MessageDialogResult.Cancel,
            MessageBoxResult.Yes => MessageDialogResult.Yes,
            MessageBoxResult.No => MessageDialogResult.No,
            _ => MessageDialogResult.None
        };
    }

    public void ShowError(string message, string caption) => Show(message, caption, MessageDialogButton.OK, MessageDialogIcon.Error);
}
