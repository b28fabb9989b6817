/*
 * Asks for a report name, prefilled with defaultName; OK returns the trimmed text in Result.
 */
using System.Windows;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views.Dialogs;

public partial class ReportNameDialog : BackofficeWindow
{
    public string? Result { get; private set; }

    public ReportNameDialog(string? defaultName, bool selectText)
    {
        InitializeComponent();
        NameBox.Text = defaultName ?? "";
        // Selecting all lets typing replace the name. Otherwise the caret goes to the end so the
        // user appends to it.
        if (selectText)
            NameBox.SelectAll();
        else
            NameBox.CaretIndex = NameBox.Text.Length;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = NameBox.Text.Trim();
        DialogResult = true;
    }
}
