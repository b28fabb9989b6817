/*
 * Dialog icons; the last four names are aliases of Information, Question, Warning and Error.
 */
namespace Shared.Client.Enums;

public enum MessageDialogIcon
{
    None,
    Information,
    Question,
    Warning,
    Error,
    Success,
    Asterisk = Information,
    Confirmation = Question,
    Exclamation = Warning,
    Stop = Error
}
