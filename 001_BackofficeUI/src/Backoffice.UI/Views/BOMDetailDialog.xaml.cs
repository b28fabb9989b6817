/*
 * Edits a bill of materials through BOMModel, adding, replacing and removing entries in its Lines
 * collection. The entity is built back only on Save, so closing the dialog any other way leaves
 * Result null.
 */
using System.Windows;
using CloneExtensions;
using Shared.Common.Models;
using Shared.Data.Entities;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

/// <summary>Edits a bill of materials: its name and its lines, each through BOMLineDetailDialog.</summary>
public partial class BOMDetailDialog : BackofficeWindow
{
    public BOM? Result;

    private readonly BOMModel _bom;

    public BOMDetailDialog(BOM? bom = null)
    {
        InitializeComponent();
        DataContext = _bom = new BOMModel(bom ?? new BOM());
    }

    private BOMLine? ShowLineDialog(BOMLineModel? line)
    {
        // Products already used by the other lines are excluded, so each product appears once. The
        // line being edited is skipped so that its own product stays selectable. Every line that
        // has a product must have a product Id.
        var excludedProductIds = _bom.Lines.Where(l => l != line && l.Product != null).Select(l => l.Product!.Id!.Value).ToList();
        // A clone is passed so that cancelling the line dialog leaves the existing line untouched.
        var dialog = new BOMLineDetailDialog(excludedProductIds, line?.GetEntity().GetClone());
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (ShowLineDialog(null) is { } line)
            _bom.Lines.Add(new BOMLineModel(line));
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (LinesGrid.SelectedItem is BOMLineModel selected && ShowLineDialog(selected) is { } line)
            _bom.Lines[_bom.Lines.IndexOf(selected)] = new BOMLineModel(line);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (LinesGrid.SelectedItem is BOMLineModel selected)
            _bom.Lines.Remove(selected);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result = _bom.GetEntity();
        DialogResult = true;
    }
}
