/*
 * Edits a PackSpecProduct through its model, starting from a new one when none is given.
 */
using System.Windows;
using Shared.Common.Models;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

/// <summary>Edits the pack specification code under which the grader packs the product.</summary>
public partial class PackSpecProductDetailDialog : BackofficeWindow
{
    public PackSpecProduct? Result;

    public PackSpecProductDetailDialog(PackSpecProduct? packSpecProduct = null)
    {
        InitializeComponent();
        DataContext = new PackSpecProductModel(packSpecProduct ?? new PackSpecProduct());
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The model is read back from DataContext; Result stays null unless Save is clicked.
        Result = ((PackSpecProductModel)DataContext).GetEntity();
        DialogResult = true;
    }
}
