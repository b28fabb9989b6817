// Stand-in for the Notification.Wpf package's NotificationArea, which no registry here serves.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Notification.Wpf.Controls;

public class NotificationArea : StackPanel
{
    public NotificationArea()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
    }

    public void Show(string title, string message)
    {
        var toast = new Border
        {
            Background = SystemColors.InfoBrush,
            BorderBrush = SystemColors.ActiveBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(4),
            MinWidth = 250,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeights.Bold },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
                }
            }
        };
        Children.Add(toast);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Children.Remove(toast);
        };
        timer.Start();
    }
}
