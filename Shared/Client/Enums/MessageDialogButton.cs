/*
 * Dialog button sets; Ok and OkCancel are aliases of OK and OKCancel.
 */
namespace Shared.Client.Enums;

public enum MessageDialogButton
{
    OK,
    OKCancel,
    YesNo,
    Ok = OK,
    OkCancel = OKCancel
}
