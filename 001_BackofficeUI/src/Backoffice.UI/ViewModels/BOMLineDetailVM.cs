/*
 * Backs a dialog that creates or edits one bill-of-materials line. The constructor resolves its
 * services and starts an unawaited load of all units of measure, then installs a blank model or
 * one built from the given line. Each time the model is replaced, its change handler is moved to
 * the new model, the old model is disposed and the unit choices are recomputed. Picking a product
 * limits the units to those in the same category as the product's own unit and preselects that
 * unit. Save validates the built entity before raising RequestClose.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Wpf.BackofficeWindows;
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using System.Windows;

namespace Backoffice.UI.ViewModels;

public partial class BOMLineDetailVM : ObservableObject
{
    /// <summary>
    /// Carries true with the built entity on save, or false with null on cancel or a failed load.
    /// </summary>
    public event Action<bool, BOMLine?>? RequestClose;

    public bool IsUOMEnabled => BomLineModel.Product != null;
    
    private readonly IMessageDialogManager _messageDialogManager;
    private readonly BomLineValidator _bomLineValidator = new();
    private readonly IUOMService _uomService;
    private readonly List<Guid> _excludedProductIds;

    private List<UOM> _allUoms = [];
    [ObservableProperty]
    private List<UOM> uomOptions = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private BOMLineModel bomLineModel = new();

    public BOMLineDetailVM(List<Guid> excludedProductIds, BOMLine? bomLine = null)
    {
        _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        _uomService = ServiceLocator.GetRequiredService<IUOMService>();
        _excludedProductIds = excludedProductIds;

        // The returned task is discarded, so the constructor returns before units load and any
        // load error is handled inside InitializeAsync.
        _ = InitializeAsync(bomLine);
    }

    private async Task InitializeAsync(BOMLine? bomLine)
    {
        try
        {
            await RefreshDataAsync();

            // The model is assigned only after units load, so the options computed in
            // OnBomLineModelChanged use the full list.
            if (bomLine == null) {
                PrepareNewBomLine();
            }
            else {
                LoadBomLine(bomLine);
            }
        }
        catch (Exception ex)
        {
            _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
            // The close is queued on the dispatcher, so a handler attached just after construction
            // can still receive it even if loading failed at once.
            Application.Current.Dispatcher.InvokeAsync(() => RequestClose?.Invoke(false, null));
        }
    }

    private async Task RefreshDataAsync() =>
        await Task.WhenAll(RefreshAllUOMs());
    
    private async Task RefreshAllUOMs()
    {
        _allUoms = await _uomService.GetAllAsync();
    }

    private void RefreshUOMOptions()
    {

        // With no product unit there is no category to match, so the list is emptied.
        if (BomLineModel.Product?.UOMId == null) {
            UomOptions = [];
            return;
        }

        var productUOM = _allUoms.FirstOrDefault(u => u.Id == BomLineModel.Product?.UOMId);
        if (productUOM == null) {
            UomOptions = [];
            return;
        }
        
        // Reassigning UOM can mark the model changed; restoring the saved flag keeps a plain list
        // refresh from enabling Save.
        var wasChanged = BomLineModel.IsChanged;
        var selectedUomId = BomLineModel.UOM?.Id;
        UomOptions = _allUoms
            .Where(u => u.CategoryId == productUOM.CategoryId)
            .ToList();
        // The current unit is looked up again in the new list. If it is in another category it
        // becomes null, and a null selection stays null.
        BomLineModel.UOM = selectedUomId == null ? null : UomOptions.FirstOrDefault(u => u.Id == selectedUomId);
        BomLineModel.IsChanged = wasChanged;

    }

    private void PrepareNewBomLine()
    {
        BomLineModel = new BOMLineModel();
    }

    private void LoadBomLine(BOMLine bomLine)
    {
        BomLineModel = BOMLineModel.New(bomLine);
    }

    partial void OnBomLineModelChanged(BOMLineModel? oldValue, BOMLineModel newValue)
    {
        if (oldValue != null) {
            // Unsubscribing before disposal stops the old model from calling back into this view
            // model.
            oldValue.PropertyChanged -= BomLineModel_PropertyChanged;
            oldValue.Dispose();
        }

        if (newValue != null) {
            newValue.PropertyChanged += BomLineModel_PropertyChanged;
        }

        RefreshUOMOptions();
        OnPropertyChanged(nameof(IsUOMEnabled));
    }

    private void BomLineModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(BomLineModel.Product):
                RefreshUOMOptions();
                // A new product resets the unit to the product's own unit; clearing the product
                // leaves the list empty, so the unit becomes null.
                BomLineModel.UOM = UomOptions.FirstOrDefault(u => u.Id == BomLineModel.Product?.UOMId);
                OnPropertyChanged(nameof(IsUOMEnabled));
                break;
            case nameof(BomLineModel.IsChanged):
                // Save is enabled only while IsChanged is true, so the command must re-query it.
                SaveCommand.NotifyCanExecuteChanged();
                break;
        }
    }

    private Product? ShowProductSearchWindow()
    {
        var filter = new ProductFilter
        {
            ActivityStatusId = ActivityStatus.ActiveId,
            ProductTypeIds = [ProductType.ConsumableId,ProductType.PackingMaterialId],
            ExcludedIds = _excludedProductIds
        };

        var searchWindow = new ProductSearchWindow(filter, includes:["UOM"]);
        var dialogResult = searchWindow.ShowDialog();
        // Returns null when the dialog is cancelled or nothing was chosen. The caller then leaves
        // the current product as it is.
        return (dialogResult == true && searchWindow.Result != null)
            ? searchWindow.Result
            : null;
    }

    [RelayCommand]
    private void ProductSearch()
    {
        var result = ShowProductSearchWindow();
        if (result == null)
            return;

        BomLineModel.Product = result;
    }

    [RelayCommand]
    private void ProductClear()
    {
        BomLineModel.Product = null;
    }

    protected bool Validate(BOMLine bomLine)
    {
        var validation = _bomLineValidator.Validate(bomLine);
        if (!validation.IsValid)
        {
            // On failure the reason is shown and Save returns without raising RequestClose, so the
            // dialog stays open for correction.
            _messageDialogManager.Show(validation.Reason, "Erro Validação", icon: MessageDialogIcon.Error);
            return false;
        }

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        var bomLine = BomLineModel.GetEntity();
        if (!Validate(bomLine))
            return;

        RequestClose?.Invoke(true, bomLine);
    }
    private bool CanSave()
    {
        return BomLineModel.IsChanged;
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false, null);
    }
}
