/*
 * Edits one mapping between a product and a handling unit type; the handling unit types load from
 * their service when the window is shown.
 */
using System.Windows;
using Shared.Common.Models;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Shared.Wpf.Components;

namespace Backoffice.UI.Views;

/// <summary>Edits how many units of the product one handling unit type holds.</summary>
public partial class ProductHandlingUnitTypeMappingDetailDialog : BackofficeWindow
{
    public ProductHandlingUnitTypeMapping? Result;

    private readonly ProductHandlingUnitTypeMappingModel _mapping;

    public ProductHandlingUnitTypeMappingDetailDialog(ProductHandlingUnitTypeMapping? productHandlingUnitTypeMapping = null)
    {
        InitializeComponent();
        _mapping = new ProductHandlingUnitTypeMappingModel(productHandlingUnitTypeMapping ?? new ProductHandlingUnitTypeMapping());
        Loaded += async (_, _) =>
        {
            var handlingUnitTypes = await ServiceLocator.GetRequiredService<IHandlingUnitTypeService>().GetAllAsync();
            // Picks the type whose id matches the given mapping. For a new mapping, or one whose
            // type is not found, nothing is selected.
            _mapping.HandlingUnitType = handlingUnitTypes.FirstOrDefault(t => t.Id == productHandlingUnitTypeMapping?.HandlingUnitTypeId);
            HandlingUnitTypes.ItemsSource = handlingUnitTypes;
            // DataContext is set last so the bindings see the filled list and the chosen type
            // together.
            DataContext = _mapping;
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Save is ignored until a type is chosen.
        if (_mapping.HandlingUnitType == null)
            return;
        Result = _mapping.GetEntity();
        DialogResult = true;
    }
}
