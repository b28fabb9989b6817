using System.Windows;
using Backoffice.UI.Views;
using Shared.Wpf.Components;

namespace Backoffice.UI;

public partial class MainWindow : BackofficeWindow
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void Reports_Click(object sender, RoutedEventArgs e) => new ReportIndexWindow().Show();
}
