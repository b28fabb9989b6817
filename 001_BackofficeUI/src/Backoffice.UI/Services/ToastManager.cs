/*
 * Shows toast notifications through Notification.Wpf; with no area name given, the toast goes to
 * "WindowArea".
 */
using Notification.Wpf;
using Shared.Client.Interfaces;

namespace Backoffice.UI.Services;

public class ToastManager : IToastManager
{
    private readonly NotificationManager _notificationManager = new();

    public void Show(string message, string title, string? areaName = null)
        => _notificationManager.Show(title, message, areaName ?? "WindowArea");
}
