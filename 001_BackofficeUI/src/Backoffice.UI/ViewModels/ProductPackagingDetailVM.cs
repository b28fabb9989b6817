/*
 * Lets a user edit a product packaging and its lines, then hands the result to whoever shows the
 * view. The constructor resolves the dialog and UI-thread services and starts initialization.
 * Initialization wraps either a new entity or the given one in a ProductPackagingModel. Each time
 * the model is replaced, the view model moves its change subscription to the new model, so the
 * model's IsChanged flag drives whether Save is enabled. The line commands open a modal line
 * dialog and add, replace or remove line models in the model's collection. Save validates the
 * built entity before raising RequestClose with true; Cancel and failed initialization raise it
 * with false and null.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CloneExtensions;
using Shared.DI.Infrastructure;
using Shared.Client.Interfaces;
using Shared.Interfaces;
using Shared.Client.Enums;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Common;
using Backoffice.UI.Views;

namespace Backoffice.UI.ViewModels;

public partial class ProductPackagingDetailVM: ObservableObject
{
    /// <summary>
    /// Carries true plus the validated entity after a successful save, or false plus null after
    /// cancel or an initialization error.
    /// </summary>
    public event Action<bool, ProductPackaging>? RequestClose;

    //Validators
    private readonly ProductPackagingValidator _productPackagingValidator = new();

    //Services
    private readonly IMessageDialogManager _messageDialogManager;
    private readonly IUIThreadHelper _uiThreadHelper;

    //Properties
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private ProductPackagingModel productPackagingModel = new();

    /// <summary>
    /// A selection change re-evaluates both commands, so edit and remove are disabled while nothing
    /// is selected.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditProductPackagingLineCommand)), NotifyCanExecuteChangedFor(nameof(RemoveProductPackagingLineCommand))]
    private ProductPackagingLineModel? selectedProductPackagingLine;

    /// <summary>
    /// A null argument starts a new, empty packaging; otherwise the given entity is wrapped for
    /// editing.
    /// </summary>
    public ProductPackagingDetailVM(ProductPackaging? productPackaging = null)
    {
        //Services
        _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
        //Init
        InitializeAsync(productPackaging);
    }

    private async Task InitializeAsync(ProductPackaging? productPackaging)
    {
        try
        {
            await RefreshDataAsync();

            if (productPackaging is null)
            {
                PrepareNewProductPackaging();
                return;
            }

            LoadProductPackaging(productPackaging);
        }
        catch (Exception ex)
        {
            _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro Inicialização", MessageDialogButton.OK, MessageDialogIcon.Error);
            // The close request is posted to the UI thread and not awaited.
            _ = _uiThreadHelper.RunOnUIThreadAsync(() => RequestClose?.Invoke(false, null!));
        }
    }

    public async Task RefreshDataAsync()
    {
        // Loads nothing yet and completes at once.
        await Task.CompletedTask;
    }

    protected void PrepareNewProductPackaging()
    {
        ProductPackagingModel = new ProductPackagingModel(new ProductPackaging());
    }

    protected void LoadProductPackaging(ProductPackaging productPackaging)
    {
        ProductPackagingModel = new ProductPackagingModel(productPackaging);
    }

    /// <summary>
    /// Unsubscribing and disposing the previous model stops it from still triggering Save
    /// re-evaluation after it has been replaced.
    /// </summary>
    partial void OnProductPackagingModelChanged(ProductPackagingModel? oldValue, ProductPackagingModel newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= ProductPackagingModel_PropertyChanged;
            oldValue.Dispose();
        }

        if (newValue is not null)
            newValue.PropertyChanged += ProductPackagingModel_PropertyChanged;
    }

    private void ProductPackagingModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsChanged is forwarded, because CanSave reads nothing else.
        if (e.PropertyName == nameof(ProductPackagingModel.IsChanged))
            SaveCommand.NotifyCanExecuteChanged();
    }

    private ProductPackagingLine? ShowProductPackagingLineDetailDialog(ProductPackagingLine? productPackagingLine = null)
    {
        // The dialog gets the distinct product ids already used by lines; for example, lines for
        // products 5, 5 and 8 pass [5, 8]. When editing, the edited line's own product is in that
        // list too.
        ProductPackagingLineDetailDialog productPackagingLineDetailDialog = new(ProductPackagingModel.ProductPackagingLines.Select(l => l.Product.Id!.Value).Distinct().ToList(), productPackagingLine);
        // Returns null unless the dialog result is exactly true, so both false and null count as
        // cancelled.
        return productPackagingLineDetailDialog.ShowDialog() is not true ? null : productPackagingLineDetailDialog.Result;
    }

    [RelayCommand]
    private void AddProductPackagingLine()
    {
        var productPackagingLine = ShowProductPackagingLineDetailDialog();

        if (productPackagingLine is null)
            return;

        ProductPackagingModel.ProductPackagingLines.Add(new ProductPackagingLineModel(productPackagingLine));
    }

    [RelayCommand]
    protected void GridDoubleClick()
    {
        EditProductPackagingLine();
    }

    [RelayCommand(CanExecute = nameof(CanEditProductPackagingLine))]
    private void EditProductPackagingLine()
    {
        if (SelectedProductPackagingLine is null)
            return;

        // The dialog works on a clone, so cancelling leaves the selected line's entity untouched.
        var productPackagingLine = SelectedProductPackagingLine.GetEntity().GetClone();

        var updatedProductPackagingLine = ShowProductPackagingLineDetailDialog(productPackagingLine);

        if (updatedProductPackagingLine is null)
            return;

        // Assigning a new model at the same index replaces the item in place rather than mutating
        // the old model. If the selection is no longer in the collection, the edit is dropped.
        int index = ProductPackagingModel.ProductPackagingLines.IndexOf(SelectedProductPackagingLine);
        
        if (index != -1)
            ProductPackagingModel.ProductPackagingLines[index] = new ProductPackagingLineModel(updatedProductPackagingLine);
    }

    private bool CanEditProductPackagingLine()
    {
        return SelectedProductPackagingLine is not null;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveProductPackagingLine))]
    private void RemoveProductPackagingLine()
    {
        if (SelectedProductPackagingLine is null)
            return;

        ProductPackagingModel.ProductPackagingLines.Remove(SelectedProductPackagingLine);
    }

    private bool CanRemoveProductPackagingLine()
    {
        return SelectedProductPackagingLine is not null;
    }

    /// <summary>
    /// On failure, shows the validator's reason in an error dialog and returns false, so callers
    /// only need to check the result.
    /// </summary>
    protected bool Validate(ProductPackaging productPackaging)
    {
        ValidationResult validation = _productPackagingValidator.Validate(productPackaging);

        if (!validation.IsValid)
        {
            _messageDialogManager.Show(validation.Reason!, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Error);
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        // Builds the entity from the current model state so the validator checks exactly what
        // would be returned.
        var productPackaging = ProductPackagingModel.GetEntity();

        if (!Validate(productPackaging))
            return;

        //Inform
        RequestClose?.Invoke(true, productPackaging);
    }

    private bool CanSave()
    {
        // Save stays disabled until the model reports a change.
        return ProductPackagingModel.IsChanged;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel returns no entity, which is why null is passed with false.
        RequestClose?.Invoke(false, null!);
    }
}
