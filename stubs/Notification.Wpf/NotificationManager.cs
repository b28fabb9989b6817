// Stand-in for the Notification.Wpf package's NotificationManager, which no registry here serves.
using System.Windows;
using Notification.Wpf.Controls;

namespace Notification.Wpf;

public class NotificationManager
{
    public void Show(string title, string message, string areaName)
    {
        Application.Current?.Dispatcher.Invoke(() =>
            Application.Current.Windows.OfType<Window>()
                .Reverse()
                .OrderByDescending(w => w.IsActive)
                .Select(w => w.FindName(areaName))
                .OfType<NotificationArea>()
                .FirstOrDefault()?
                .Show(title, message));
    }
}
