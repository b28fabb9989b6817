/*
 * Shows messages to the user: Show returns the button chosen, while ShowError returns nothing.
 */
using Shared.Client.Enums;

namespace Shared.Client.Interfaces;

public interface IMessageDialogManager
{
    MessageDialogResult Show(string message, string caption = "", MessageDialogButton button = MessageDialogButton.OK, MessageDialogIcon icon = MessageDialogIcon.None);

    void ShowError(string message, string caption);
}
