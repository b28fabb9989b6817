/*
 * Each window takes as owner whichever other window is active when it is built, and centers on it;
 * with none, it centers on the screen.
 */
using System.Windows;

namespace Shared.Wpf.Components;

public class BackofficeWindow : Window
{
    public BackofficeWindow()
    {
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this);
        Owner = owner;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
    }
}
