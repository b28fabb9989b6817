using Shared.Wpf.Components;

namespace Backoffice.UI;

public partial class MainWindow : BackofficeWindow
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
