/*
 * Confirmation dialog showing a VAT number with its name and address; only OK sets DialogResult to
 * true.
 */
using System.Windows;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views.Dialogs;

public partial class ViesConfirmationDialog : BackofficeWindow
{
    public ViesConfirmationDialog(string vatNumber, string name, string address)
    {
        InitializeComponent();
        VatNumberText.Text = vatNumber;
        NameText.Text = name;
        AddressText.Text = address;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
