/*
 * Drives a product editing window. It loads the lookup lists through services, then either builds
 * a blank product or loads an existing one into ProductModel, and it exposes commands to edit
 * child collections, save, delete and move between products. The constructor starts
 * InitializeAsync without awaiting it; that method fills every lookup list before any product is
 * loaded, because LoadProductAsync and PrepareNewProduct take related entities from those lists.
 * Changes on the current ProductModel go through ProductModel_PropertyChanged into SetLotType and
 * RefreshVisibilities, which recompute lot requirements and decide which egg-classification and
 * BOM sections the view shows. Child rows are edited in modal dialogs on cloned entities and
 * written back as new wrapper models; Save prunes, validates and persists the entity, then reloads
 * it.
 */
using Backoffice.UI.Views;
using Backoffice.UI.Services;
using CloneExtensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Data.Entities;
using Microsoft.Extensions.Logging;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common;
using Shared.Common.Models;
using Shared.Common.Validators;
using Shared.Data.Common;
using Shared.Data.Entities;
using Shared.Data.Enums;
using Shared.Data.Filters;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Shared.Services;
using Shared.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Backoffice.UI.ViewModels;

public partial class ProductDetailVM : ObservableObject
{
    private readonly IActivityStatusService _activityStatusService;
    private readonly IEggDefectService _eggDefectService;
    private readonly IEggGradeService _eggGradeService;
    private readonly IEggProductionSystemService _eggProductionSystemService;
    private readonly IEggSizeService _eggSizeService;
    private readonly ILogger<ProductDetailVM> _logger;
    private readonly IMessageDialogManager _messageDialogManager;
    private readonly IProductService _productService;
    private readonly IProductTypeService _productTypeService;
    private readonly IProductHandlingUnitTypeMappingService _productHandlingUnitTypeMappingService;
    private readonly IStockTrackingTypeService _stockTrackingTypeService;
    private readonly IToastManager _toastManager;
    private readonly IUIThreadHelper _uiThreadHelper;
    private readonly IUOMService _uomService;

    /// <summary>
    /// Raised by Cancel and by a failed initialization so the hosting view can close itself.
    /// </summary>
    public event Action RequestClose;

    /// <summary>
    /// Services are resolved from the service locator, so every listed interface must be registered
    /// before the window is built. InitializeAsync is started but not awaited, so the constructor
    /// returns while lookups and the product are still loading. A null productId opens a blank new
    /// product; otherwise that product is loaded.
    /// </summary>
    public ProductDetailVM(Guid? productId = null)
    {
        _activityStatusService = ServiceLocator.GetRequiredService<IActivityStatusService>();
        _eggDefectService = ServiceLocator.GetRequiredService<IEggDefectService>();
        _eggGradeService = ServiceLocator.GetRequiredService<IEggGradeService>();
        _eggSizeService = ServiceLocator.GetRequiredService<IEggSizeService>();
        _eggProductionSystemService = ServiceLocator.GetRequiredService<IEggProductionSystemService>();
        _logger = ServiceLocator.GetRequiredService<ILogger<ProductDetailVM>>();
        _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
        _stockTrackingTypeService = ServiceLocator.GetRequiredService<IStockTrackingTypeService>();
        _productService = ServiceLocator.GetRequiredService<IProductService>();
        _productHandlingUnitTypeMappingService = ServiceLocator.GetRequiredService<IProductHandlingUnitTypeMappingService>();
        _productTypeService = ServiceLocator.GetRequiredService<IProductTypeService>();
        _toastManager = ServiceLocator.GetRequiredService<IToastManager>();
        _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
        _uomService = ServiceLocator.GetRequiredService<IUOMService>();
        InitializeAsync(productId);
    }

    #region Props

    /// <summary>
    /// True only when the product type's lot type has the code "custom". In every other lot type
    /// SetLotType forces stock tracking to "lot", so the user may pick a tracking type only here.
    /// These computed flags are re-announced by RefreshVisibilities.
    /// </summary>
    public bool CanChangeStockTrackingType => this.ProductModel.ProductType?.LotType?.Code == "custom";
    /// <summary>
    /// Lot-specific fields are shown only while the chosen stock tracking type has the code "lot".
    /// </summary>
    public bool IsLotPropertiesVisible => this.ProductModel.StockTrackingType?.Code == "lot";
    public bool IsLotPropertiesEnabled => this.ProductModel.ProductType?.LotType?.Code == "custom";
    /// <summary>
    /// The classification tab is shown when at least one of its five sections is visible. Each of
    /// those section properties notifies this one when it changes, so the tab follows them without
    /// an explicit refresh.
    /// </summary>
    public Visibility ClassificationTabVisible => this.EggProductionSystemVisible == Visibility.Visible || this.EggDefectVisible == Visibility.Visible || this.EggGradeVisible == Visibility.Visible || this.EggSizeVisible == Visibility.Visible || this.EggSizeMappingsVisible == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Holds the rule set used by Validate for field checks; the reference-uniqueness check is
    /// handled separately in ValidateDatabase.
    /// </summary>
    ProductValidator _productValidator = new ProductValidator();
    /// <summary>
    /// The product being edited. Replacing the instance re-evaluates Delete, Duplicate and Save,
    /// and OnProductModelChanged moves the change subscription to the new instance. Edits inside
    /// the same instance reach SaveCommand through the IsChanged case in
    /// ProductModel_PropertyChanged.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteCommand)), NotifyCanExecuteChangedFor(nameof(DuplicateCommand)), NotifyCanExecuteChangedFor(nameof(SaveCommand))] ProductModel productModel = new ProductModel();

    #region Combos ObservableCollections

    [ObservableProperty] public ObservableCollection<ActivityStatus> activityStatuses = new ObservableCollection<ActivityStatus>();
    [ObservableProperty] public ObservableCollection<ProductType> productTypes = new ObservableCollection<ProductType>();
    [ObservableProperty] public ObservableCollection<UOM> uoms = new ObservableCollection<UOM>();
    [ObservableProperty] public ObservableCollection<EggDefect> eggDefects = new ObservableCollection<EggDefect>();
    [ObservableProperty] public ObservableCollection<EggGrade> eggGrades = new ObservableCollection<EggGrade>();
    [ObservableProperty] public ObservableCollection<EggSize> eggSizes = new ObservableCollection<EggSize>();
    [ObservableProperty] public ObservableCollection<EggProductionSystem> eggProductionSystems = new ObservableCollection<EggProductionSystem>();
    [ObservableProperty] public ObservableCollection<StockTrackingType> stockTrackingTypes = new ObservableCollection<StockTrackingType>();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditProductHandlingUnitTypeMappingCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveProductHandlingUnitTypeMappingCommand))]
    public ProductHandlingUnitTypeMappingModel selectedProductHandlingUnitTypeMapping;

    #endregion

    #region Tab Properties
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClassificationTabVisible))] public Visibility eggDefectVisible = Visibility.Collapsed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClassificationTabVisible))] public Visibility eggGradeVisible = Visibility.Collapsed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClassificationTabVisible))] public Visibility eggSizeMappingsVisible = Visibility.Collapsed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClassificationTabVisible))] public Visibility eggSizeVisible = Visibility.Collapsed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClassificationTabVisible))] public Visibility eggProductionSystemVisible = Visibility.Collapsed;
    [ObservableProperty] public Visibility expirationDaysVisible = Visibility.Collapsed;
    [ObservableProperty] public Visibility gtinVisibility = Visibility.Collapsed;
    #endregion

    #region SuppliersTab
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditProductSupplierCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveProductSupplierCommand))]
    private ProductSupplierModel selectedProductSupplier;
    #endregion

    #region UomTab

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditProductUomCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveProductUomCommand))]
    private ProductUomModel selectedProductUom;

    #endregion

    #region Packaging Specs

    /// <summary>
    /// Egg sizes ticked for a packaged-egg product. LoadProductAsync fills it from the product's
    /// size mappings, and Save turns it back into ProductEggSizeMapping rows only when the product
    /// type code is "packagedegg".
    /// </summary>
    [ObservableProperty] protected ObservableCollection<EggSize> selectedEggSizes = new ObservableCollection<EggSize>();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditPackSpecProductCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemovePackSpecProductCommand))]
    private PackSpecProductModel selectedPackSpecProduct;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditBOMCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveBOMCommand))]
    private BOMModel selectedBOM;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditProductPackagingCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveProductPackagingCommand))]
    private ProductPackagingModel selectedProductPackaging;

    [ObservableProperty]
    public Visibility bomTabVisible = Visibility.Collapsed;
    #endregion



    #endregion

    #region Protected Methods

    /// <summary>
    /// Loads all eight lookup lists concurrently and finishes only when all of them are done.
    /// LoadProductAsync and PrepareNewProduct resolve their selections from these lists, so they
    /// must run after this completes.
    /// </summary>
    protected async Task RefreshDataAsync()
    {
        await Task.WhenAll(
            RefreshActivityStatuses(),
            RefreshEggDefects(),
            RefreshEggGrades(),
            RefreshEggSizes(),
            RefreshEggProductionSystems(),
            RefreshProductTypes(),
            RefreshStockTrackingTypes(),
            RefreshUoms());
    }

    /// <summary>
    /// Each lookup refresh follows one pattern. It remembers the Id of the model's current
    /// selection, replaces the list contents, and then points the model at the instance with that
    /// Id in the new list, so the selected object is one the list actually holds. If the Id is no
    /// longer present, FirstOrDefault clears the selection to null.
    /// </summary>
    protected async Task RefreshActivityStatuses()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var activityStatuses = await this._activityStatusService.GetAllAsync();

            var selectedActivityStatusId = ProductModel.ActivityStatus?.Id;
            this.ActivityStatuses.Clear();
            foreach (var activityStatus in activityStatuses)
            {
                this.ActivityStatuses.Add(activityStatus);
            }
            this.ProductModel.ActivityStatus = selectedActivityStatusId == null ? null : this.ActivityStatuses.FirstOrDefault(x => x.Id == selectedActivityStatusId);
        });
    }

    protected async Task RefreshEggDefects()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var eggDefects = await this._eggDefectService.GetAllAsync();
            var selectedEggDefectId = ProductModel.EggDefect?.Id;
            this.EggDefects.Clear();
            foreach (var eggDefect in eggDefects)
            {
                this.EggDefects.Add(eggDefect);
            }
            this.ProductModel.EggDefect = selectedEggDefectId == null ? null : this.EggDefects.FirstOrDefault(x => x.Id == selectedEggDefectId);
        });
    }

    protected async Task RefreshEggGrades()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var eggGrades = await _eggGradeService.GetAllAsync();
            var selectedEggGradeId = ProductModel.EggGrade?.Id;
            this.EggGrades.Clear();
            foreach (var eggGrade in eggGrades)
            {
                this.EggGrades.Add(eggGrade);
            }
            this.ProductModel.EggGrade = selectedEggGradeId == null ? null : this.EggGrades.FirstOrDefault(x => x.Id == selectedEggGradeId);
        });
    }

    /// <summary>
    /// Unlike the other refreshes, this one restores no selection. The model's EggSize and
    /// SelectedEggSizes keep whatever instances they already hold.
    /// </summary>
    protected async Task RefreshEggSizes()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var eggSizes = await _eggSizeService.GetAllAsync();
            this.EggSizes.Clear();
            foreach (var eggSize in eggSizes)
            {
                this.EggSizes.Add(eggSize);
            }
        });
    }

    protected async Task RefreshEggProductionSystems()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var eggProductionSystems = await _eggProductionSystemService.GetAllAsync();
            var selectedEggProductionSystemId = ProductModel.EggProductionSystem?.Id;
            this.EggProductionSystems.Clear();
            foreach (var eggProductionSystem in eggProductionSystems)
            {
                this.EggProductionSystems.Add(eggProductionSystem);
            }
            this.ProductModel.EggProductionSystem = selectedEggProductionSystemId == null ? null : this.EggProductionSystems.FirstOrDefault(x => x.Id == selectedEggProductionSystemId);
        });
    }

    /// <summary>
    /// Lot types are included in the query because SetLotType and the lot-related flags read
    /// ProductType.LotType. Here the fetch runs before switching to the UI thread, and only the
    /// list update is marshalled; RefreshUoms works the same way.
    /// </summary>
    protected async Task RefreshProductTypes()
    {
        var productTypes = await this._productTypeService.GetAllAsync(["LotType"]);

        _uiThreadHelper.RunOnUIThread(() =>
        {
            var selectedProductTypeId = this.ProductModel.ProductType?.Id;
            this.ProductTypes.Clear();
            foreach (var productType in productTypes)
            {
                this.ProductTypes.Add(productType);
            }
            this.ProductModel.ProductType = selectedProductTypeId == null ? null : this.ProductTypes.FirstOrDefault(x => x.Id == selectedProductTypeId);
        });
    }

    protected async Task RefreshStockTrackingTypes()
    {
        await _uiThreadHelper.RunOnUIThreadAsync(async () =>
        {
            var stockTypes = await this._stockTrackingTypeService.GetAllAsync();
            var selectedStockTrackingTypeId = this.ProductModel.StockTrackingType?.Id;
            this.StockTrackingTypes.Clear();
            foreach (var stockType in stockTypes)
            {
                this.StockTrackingTypes.Add(stockType);
            }
            // A null selection is left as it is rather than set to null, which differs from the
            // other refreshes. An Id that is not found still clears the selection through
            // FirstOrDefault.
            if (selectedStockTrackingTypeId != null)
            {
                this.ProductModel.StockTrackingType = this.StockTrackingTypes.FirstOrDefault(x => x.Id == selectedStockTrackingTypeId);
            }
        });
    }

    protected async Task RefreshUoms()
    {
        var uoms = await this._uomService.GetAllAsync();

        _uiThreadHelper.RunOnUIThread(() =>
        {
            var selectedUomId = this.ProductModel.UOM?.Id;
            this.Uoms.Clear();
            foreach (var uom in uoms)
            {
                this.Uoms.Add(uom);
            }
            this.ProductModel.UOM = selectedUomId == null ? null : this.Uoms.FirstOrDefault(x => x.Id == selectedUomId);
        });
    }

    /// <summary>
    /// Resets the form to a new product. Each lookup defaults to the first entry of its list, or
    /// null when the list is empty. Stock tracking defaults to the "quantity" entry.
    /// </summary>
    protected void PrepareNewProduct()
    {
        var model = new ProductModel
        {
            ActivityStatus = this.ActivityStatuses.FirstOrDefault(),
            ProductType = this.ProductTypes.FirstOrDefault(),
            UOM = this.Uoms.FirstOrDefault(),
            EggGrade = this.EggGrades.FirstOrDefault(),
            EggSize = this.EggSizes.FirstOrDefault(),
            EggProductionSystem = this.EggProductionSystems.FirstOrDefault(),
            CanBePurchased = true,
            CanBeSold = false,
            StockTrackingType = this.StockTrackingTypes.FirstOrDefault(s => s.Code == "quantity")
        };


        // The model is assigned before SetLotType because SetLotType works on this.ProductModel.
        // For example, when the first product type has a non-custom lot type, the "quantity"
        // default is replaced with the "lot" entry. IsChanged is cleared last, so these defaults
        // do not count as user edits and Save stays disabled.
        this.SelectedEggSizes.Clear();
        this.ProductModel = model;
        SetLotType();
        this.ProductModel.IsChanged = false;
    }

    /// <summary>
    /// Turns the current product into an unsaved copy. The entity is taken from the model, its own
    /// Id and every child row Id are cleared, the reference is emptied and the name gets a suffix.
    /// With a null Id, Delete and Duplicate become unavailable and Save reports a creation.
    /// Collections that are null are skipped through the empty-list fallbacks.
    /// </summary>
    protected void DuplicateProduct()
    {
        var duplicate = this.ProductModel.GetEntity();
        duplicate.Id = null;
        duplicate.Reference = string.Empty;
        duplicate.Name = duplicate.Name + " (copia)";

        foreach (var bom in duplicate.BOMs ?? new List<BOM>())
        {
            bom.Id = null;
            foreach (var line in bom.Lines ?? new List<BOMLine>())
            {
                line.Id = null;
            }
        }

        foreach (var productSupplier in duplicate.ProductSuppliers ?? new List<ProductSupplier>())
        {
            productSupplier.Id = null;
        }

        foreach (var productUom in duplicate.ProductUoms ?? new List<ProductUom>())
        {
            productUom.Id = null;
        }

        foreach (var handling in duplicate.ProductHandlingUnitTypeMappings ?? new List<ProductHandlingUnitTypeMapping>())
        {
            handling.Id = null;
        }

        foreach (var packSpec in duplicate.PackSpecProducts ?? new List<PackSpecProduct>())
        {
            packSpec.Id = null;
        }

        foreach (var productPackaging in duplicate.ProductPackagings ?? new List<ProductPackaging>())
        {
            productPackaging.Id = null;
            foreach (var productPackagingLine in productPackaging.ProductPackagingLines ?? new List<ProductPackagingLine>())
            {
                productPackagingLine.Id = null;
            }
        }

        // Assigning a new model disposes the old one through OnProductModelChanged. IsChanged is
        // then cleared, so Save stays disabled until the user edits the copy, for example by
        // entering a new reference.
        this.ProductModel = new ProductModel(duplicate);
        this.ProductModel.IsChanged = false;
    }

    /// <summary>
    /// Fetches the product with the edit includes and throws when it does not exist. Callers either
    /// catch that (InitializeAsync) or let it surface (Save, navigation). Related entities are
    /// re-pointed to the instances in the lookup lists so the combo selections match by reference.
    /// An Id missing from a list leaves that navigation null.
    /// </summary>
    protected async Task LoadProductAsync(Guid productId)
    {
        var product = await this._productService.FindByIdAsync(productId, ProductUtil.EditIncludes);
        if (product == null)
        {
            throw new Exception("Produto não encontrado");
        }
        if (product.ActivityStatusId != null)
        {
            product.ActivityStatus = this.ActivityStatuses.FirstOrDefault(a => a.Id == product.ActivityStatusId);
        }
        if (product.EggProductionSystemId != null)
        {
            product.EggProductionSystem = this.EggProductionSystems.FirstOrDefault(x => x.Id == product.EggProductionSystemId);
        }
        if (product.EggDefectId != null)
        {
            product.EggDefect = this.EggDefects.FirstOrDefault(x => x.Id == product.EggDefectId);
        }
        if (product.EggGradeId != null)
        {
            product.EggGrade = this.EggGrades.FirstOrDefault(x => x.Id == product.EggGradeId);
        }
        if (product.EggSizeId != null)
        {
            product.EggSize = this.EggSizes.FirstOrDefault(x => x.Id == product.EggSizeId);
        }
        // ProductType and UOM are assigned without a null check on the Id, so an Id not in the
        // list sets them to null.
        product.ProductType = this.ProductTypes.FirstOrDefault(x => x.Id == product.ProductTypeId);
        product.UOM = this.Uoms.FirstOrDefault(x => x.Id == product.UOMId);
        if (product.StockTrackingTypeId != null)
        {
            product.StockTrackingType = this.StockTrackingTypes.FirstOrDefault(x => x.Id == product.StockTrackingTypeId);
        }

        // Rebuilds the egg-size ticks from the stored mappings. Mappings without a size Id, or
        // with an Id absent from EggSizes, are skipped. For example, mappings to sizes M, L and
        // one unknown size give two ticked sizes.
        this.SelectedEggSizes.Clear();
        foreach (var productEggSizeMapping in product.ProductEggSizeMappings ?? new List<ProductEggSizeMapping>())
        {
            if (productEggSizeMapping.EggSizeId != null)
            {
                var eggSize = this.EggSizes.FirstOrDefault(es => es.Id == productEggSizeMapping.EggSizeId);
                if (eggSize != null)
                {
                    this.SelectedEggSizes.Add(eggSize);
                }
            }
        }

        // Replacing the model discards any unsaved edits on the previous one. IsChanged is cleared
        // so the freshly loaded data does not enable Save.
        this.ProductModel = new ProductModel(product);
        this.ProductModel.IsChanged = false;
    }

    /// <summary>
    /// Generated hook that runs after ProductModel is replaced. The old instance is unsubscribed
    /// before it is disposed, so its events no longer reach this view model. The new instance is
    /// subscribed, and the section visibilities are recomputed for it.
    /// </summary>
    partial void OnProductModelChanged(ProductModel oldValue, ProductModel newValue)
    {
        if (oldValue != null)
        {
            oldValue.PropertyChanged -= ProductModel_PropertyChanged;
            oldValue.Dispose();
        }
        if (newValue != null)
        {
            newValue.PropertyChanged += ProductModel_PropertyChanged;
        }
        RefreshVisibilities();
    }

    /// <summary>
    /// Reacts to edits on the current model. IsChanged toggles Save availability. Product type and
    /// stock tracking type reapply lot rules and visibilities, and egg grade only affects
    /// visibilities, because the defect section depends on the grade code.
    /// </summary>
    private void ProductModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(BaseEntityModel<Product, ProductModel>.IsChanged):
                this.SaveCommand.NotifyCanExecuteChanged();
                break;
            case nameof(this.ProductModel.ProductType):
                SetLotType();
                RefreshVisibilities();
                break;
            case nameof(this.ProductModel.StockTrackingType):
                SetLotType();
                RefreshVisibilities();
                break;
            case nameof(this.ProductModel.EggGrade):
                RefreshVisibilities();
                break;
        }
    }

    /// <summary>
    /// Copies lot-related field requirements from the product type's lot type into the model.
    /// Without a lot type, every one of the five requirements becomes OptionalVisible.
    /// </summary>
    protected void SetLotType()
    {
        var lotType = this.ProductModel.ProductType?.LotType;
        if (lotType == null)
        {
            this.ProductModel.EggProductionSystemRequirement = PropertyRequirement.OptionalVisible;
            this.ProductModel.EggProducerCodeRequirement = PropertyRequirement.OptionalVisible;
            this.ProductModel.LayDateRequirement = PropertyRequirement.OptionalVisible;
            this.ProductModel.ProductionDateRequirement = PropertyRequirement.OptionalVisible;
            this.ProductModel.BestBeforeDateRequirement = PropertyRequirement.OptionalVisible;
            return;
        }

        // Any lot type other than "custom" fixes stock tracking to the "lot" entry. If that entry
        // is missing from the list, the tracking type becomes null.
        if (lotType.Code != "custom")
            this.ProductModel.StockTrackingType = this.StockTrackingTypes.FirstOrDefault(s => s.Code == "lot");
        this.ProductModel.EggProductionSystemRequirement = lotType.EggProductionSystemRequirement;
        this.ProductModel.EggProducerCodeRequirement = lotType.EggProducerCodeRequirement;
        this.ProductModel.LayDateRequirement = lotType.LayDateRequirement;
        this.ProductModel.ProductionDateRequirement = lotType.ProductionDateRequirement;
        this.ProductModel.BestBeforeDateRequirement = lotType.BestBeforeDateRequirement;
    }

    /// <summary>
    /// Re-announces the computed lot flags, then collapses every section and re-opens only those
    /// that fit the product type code. Starting from collapsed means a type change never leaves
    /// sections from the previous type open.
    /// </summary>
    protected void RefreshVisibilities()
    {
        this.OnPropertyChanged(nameof(this.CanChangeStockTrackingType));
        this.OnPropertyChanged(nameof(this.IsLotPropertiesVisible));
        this.OnPropertyChanged(nameof(this.IsLotPropertiesEnabled));
        this.EggDefectVisible = Visibility.Collapsed;
        this.EggGradeVisible = Visibility.Collapsed;
        this.EggSizeMappingsVisible = Visibility.Collapsed;
        this.EggSizeVisible = Visibility.Collapsed;
        this.EggProductionSystemVisible = Visibility.Collapsed;
        this.ExpirationDaysVisible = Visibility.Collapsed;
        this.BomTabVisible = Visibility.Collapsed;

        if (this.ProductModel.ProductType == null)
        {
            return;
        }

        // Only one of these branches can apply, since the codes differ. For example, "rawegg" with
        // grade code "B" shows production system, grade, defect and expiration days, while
        // "packagedegg" shows production system, grade, size mappings and the BOM tab.
        if (this.ProductModel.ProductType.Code == "rawegg")
        {
            this.EggProductionSystemVisible = Visibility.Visible;
            this.EggGradeVisible = Visibility.Visible;
            this.EggDefectVisible = this.ProductModel.EggGrade?.Code == "B" ? Visibility.Visible : Visibility.Collapsed;
            this.ExpirationDaysVisible = Visibility.Visible;
        }
        else if (this.ProductModel.ProductType.Code == "gradedegg")
        {
            this.EggProductionSystemVisible = Visibility.Visible;
            this.EggGradeVisible = Visibility.Visible;
            this.EggSizeVisible = Visibility.Visible;
        }
        if (this.ProductModel.ProductType.Code == "packagedegg")
        {
            this.EggProductionSystemVisible = Visibility.Visible;
            this.EggGradeVisible = Visibility.Visible;
            this.EggSizeMappingsVisible = Visibility.Visible;
            this.BomTabVisible = Visibility.Visible;
        }
    }

    #region ProductSupplierTab

    /// <summary>
    /// Opens the supplier dialog for the current product and returns the edited entity, or null
    /// when the dialog is not confirmed or produced no result.
    /// </summary>
    protected Shared.Data.Entities.ProductSupplier ShowProductSupplierDetailWindow(Shared.Data.Entities.ProductSupplier productSupplier = null)
    {
        var dialog = new ProductSupplierDetailDialog(this.ProductModel.GetEntity(), productSupplier);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return null;
        }

        return dialog.Result;
    }

    /// <summary>
    /// Adds the confirmed supplier row and selects it, so the Edit and Remove commands become
    /// available for it at once.
    /// </summary>
    [RelayCommand]
    protected void AddProductSupplier()
    {
        var result = this.ShowProductSupplierDetailWindow(null);
        if (result == null)
        {
            return;
        }

        var productSupplierModel = new ProductSupplierModel(result);
        this.ProductModel.ProductSuppliers.Add(productSupplierModel);
        this.SelectedProductSupplier = productSupplierModel;
    }

    [RelayCommand]
    protected void ProductSupplierGridDoubleClick()
    {
        this.EditProductSupplier();
    }

    /// <summary>
    /// Each Edit command in this view model follows the same pattern. The selected row's entity is
    /// cloned and the clone is edited, so cancelling leaves the row untouched. On confirmation a
    /// new wrapper model replaces the selected one at the same position, and nothing is replaced if
    /// the selection is no longer in the list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditProductSupplier))]
    protected void EditProductSupplier()
    {
        if (this.SelectedProductSupplier == null)
        {
            return;
        }
        var productSupplier = this.SelectedProductSupplier.GetEntity();
        var result = this.ShowProductSupplierDetailWindow(productSupplier.GetClone());
        if (result == null)
        {
            return;
        }

        var index = this.ProductModel.ProductSuppliers.IndexOf(this.SelectedProductSupplier);
        if (index != -1)
        {
            this.ProductModel.ProductSuppliers[index] = new ProductSupplierModel(result);
        }
    }

    protected bool CanEditProductSupplier()
    {
        if (this.SelectedProductSupplier == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// After removal the selection moves to the row now at the same position, or to the last row.
    /// For example, removing index 2 of three rows leaves two rows, and Math.Min(2, 1) selects
    /// index 1. An emptied list clears the selection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveProductSupplier))]
    protected void RemoveProductSupplier()
    {
        if (this.SelectedProductSupplier == null)
        {
            return;
        }

        var index = this.ProductModel.ProductSuppliers.IndexOf(this.SelectedProductSupplier);
        this.ProductModel.ProductSuppliers.Remove(this.SelectedProductSupplier);

        if (this.ProductModel.ProductSuppliers.Count > 0)
        {
            this.SelectedProductSupplier = this.ProductModel.ProductSuppliers[Math.Min(index, this.ProductModel.ProductSuppliers.Count - 1)];
        }
        else
        {
            this.SelectedProductSupplier = null;
        }
    }

    bool CanRemoveProductSupplier() => this.SelectedProductSupplier != null;

    /// <summary>
    /// Picks a supplier for the selected supplier row from a search window. The search is limited
    /// to active suppliers and, when a product type is set, to that type; this reads
    /// ProductType.Id.Value, so the type must have an Id. The row is updated only when the window
    /// returns a result.
    /// </summary>
    [RelayCommand]
    private void SupplierSearch()
    {
        if (this.SelectedProductSupplier == null)
        {
            return;
        }

        var filter = new SupplierFilter()
        {
            Active = true
        };

        if (this.ProductModel.ProductType != null)
        {
            filter.ProductTypeIds = [this.ProductModel.ProductType.Id.Value];
        }

        var dialog = new SupplierSearchWindow(filter);
        var result = dialog.ShowDialog();

        if (result == null || dialog.Result == null)
        {
            return;
        }

        this.SelectedProductSupplier.Supplier = dialog.Result;
    }
    #endregion

    #region Products UoMs

    /// <summary>
    /// Unlike the supplier tab, adding a unit of measure does not select the new row.
    /// </summary>
    [RelayCommand]
    protected void AddProductUom()
    {
        var dialog = new ProductUomDetailDialog(product: this.ProductModel.GetEntity(), productUom: null);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        this.ProductModel.ProductUoms.Add(new ProductUomModel(dialog.Result));
    }

    [RelayCommand]
    protected void ProductUomGridDoubleClick()
    {
        this.EditProductUom();
    }

    [RelayCommand(CanExecute = nameof(CanEditProductUom))]
    protected void EditProductUom()
    {
        if (this.SelectedProductUom == null)
        {
            return;
        }
        var productUom = this.SelectedProductUom.GetEntity();
        var productUomClone = productUom.GetClone();
        var dialog = new ProductUomDetailDialog(product: this.ProductModel.GetEntity(), productUom: productUomClone);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        var index = this.ProductModel.ProductUoms.IndexOf(this.SelectedProductUom);
        if (index != -1)
        {
            this.ProductModel.ProductUoms[index] = new ProductUomModel(dialog.Result);
        }
    }

    protected bool CanEditProductUom() => this.SelectedProductUom != null;

    /// <summary>
    /// Removing a unit of measure does not pick a new selection here.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRemoveProductUom))]
    protected void RemoveProductUom()
    {
        if (this.SelectedProductUom == null)
        {
            return;
        }

        this.ProductModel.ProductUoms.Remove(this.SelectedProductUom);
    }
    protected bool CanRemoveProductUom() => this.SelectedProductUom != null;

    #endregion

    #region Product BOM

    /// <summary>
    /// The BOM, packaging, handling-unit and pack-spec commands are async only in signature. Their
    /// dialogs are modal, so the work finishes before the completed task is awaited.
    /// </summary>
    [RelayCommand]
    protected async Task AddBOM()
    {
        var dialog = new BOMDetailDialog(bom: null);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        this.ProductModel.BOMs.Add(new BOMModel(dialog.Result));
        await Task.CompletedTask;
    }

    [RelayCommand]
    protected async Task BOMGridDoubleClick()
    {
        await this.EditBOM();
    }

    [RelayCommand(CanExecute = nameof(CanEditBOM))]
    protected async Task EditBOM()
    {
        if (this.SelectedBOM == null)
        {
            return;
        }
        var bom = this.SelectedBOM.GetEntity();
        var bomClone = bom.GetClone();
        var dialog = new BOMDetailDialog(bom: bomClone);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        var index = this.ProductModel.BOMs.IndexOf(this.SelectedBOM);
        if (index != -1)
        {
            this.ProductModel.BOMs[index] = new BOMModel(dialog.Result);
        }
        await Task.CompletedTask;
    }

    protected bool CanEditBOM() => this.SelectedBOM != null;

    [RelayCommand(CanExecute = nameof(CanRemoveBOM))]
    protected async Task RemoveBOM()
    {
        if (this.SelectedBOM == null)
        {
            return;
        }

        this.ProductModel.BOMs.Remove(this.SelectedBOM);
        await Task.CompletedTask;
    }
    protected bool CanRemoveBOM() => this.SelectedBOM != null;

    #endregion

    #region Product Packaging
    /// <summary>
    /// Returns the confirmed packaging entity, or null when the dialog is cancelled or returns
    /// nothing.
    /// </summary>
    ProductPackaging ShowProductPackagingDetailDialog(ProductPackaging productPackaging = null)
    {
        var dialog = new ProductPackagingDetailDialog(productPackaging);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return null;
        }

        return dialog.Result;
    }

    [RelayCommand]
    protected async Task AddProductPackaging()
    {
        var result = this.ShowProductPackagingDetailDialog(null);
        if (result == null)
        {
            return;
        }

        this.ProductModel.ProductPackagings.Add(new ProductPackagingModel(result));
        await Task.CompletedTask;
    }

    [RelayCommand]
    protected async Task ProductPackagingGridDoubleClick()
    {
        await this.EditProductPackaging();
    }

    [RelayCommand(CanExecute = nameof(CanEditProductPackaging))]
    protected async Task EditProductPackaging()
    {
        if (this.SelectedProductPackaging == null)
        {
            return;
        }
        var entity = this.SelectedProductPackaging.GetEntity();
        var entityClone = entity.GetClone();
        var result = this.ShowProductPackagingDetailDialog(entityClone);
        if (result == null)
        {
            return;
        }

        var index = this.ProductModel.ProductPackagings.IndexOf(this.SelectedProductPackaging);
        if (index != -1)
        {
            this.ProductModel.ProductPackagings[index] = new ProductPackagingModel(result);
        }
        await Task.CompletedTask;
    }

    protected bool CanEditProductPackaging() => this.SelectedProductPackaging != null;

    [RelayCommand(CanExecute = nameof(CanRemoveProductPackaging))]
    protected async Task RemoveProductPackaging()
    {
        if (this.SelectedProductPackaging == null)
        {
            return;
        }

        this.ProductModel.ProductPackagings.Remove(this.SelectedProductPackaging);
        await Task.CompletedTask;
    }
    protected bool CanRemoveProductPackaging() => this.SelectedProductPackaging != null;
    #endregion

    #region Product HU Mapping
    
    [RelayCommand]
    protected async Task HandlingGridDoubleClick()
    {
        await this.EditProductHandlingUnitTypeMapping();
    }

    [RelayCommand]
    protected async Task AddProductHandlingUnitTypeMapping()
    {
        var dialog = new ProductHandlingUnitTypeMappingDetailDialog(productHandlingUnitTypeMapping: null);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        this.ProductModel.ProductHandlingUnitTypeMappings.Add(new ProductHandlingUnitTypeMappingModel(dialog.Result));
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanEditProductHandlingUnitTypeMapping))]
    protected async Task EditProductHandlingUnitTypeMapping()
    {
        if (this.SelectedProductHandlingUnitTypeMapping == null)
        {
            return;
        }

        var productHandlingUnitTypeMapping = this.SelectedProductHandlingUnitTypeMapping.GetEntity();
        var productHandlingUnitTypeMappingClone = productHandlingUnitTypeMapping.GetClone();
        var dialog = new ProductHandlingUnitTypeMappingDetailDialog(productHandlingUnitTypeMapping: productHandlingUnitTypeMappingClone);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        var index = this.ProductModel.ProductHandlingUnitTypeMappings.IndexOf(this.SelectedProductHandlingUnitTypeMapping);
        if (index != -1)
        {
            this.ProductModel.ProductHandlingUnitTypeMappings[index] = new ProductHandlingUnitTypeMappingModel(dialog.Result);
        }
        await Task.CompletedTask;
    }

    protected bool CanEditProductHandlingUnitTypeMapping() => this.SelectedProductHandlingUnitTypeMapping != null;

    [RelayCommand(CanExecute = nameof(CanRemoveProductHandlingUnitTypeMapping))]
    protected async Task RemoveProductHandlingUnitTypeMapping()
    {
        if (this.SelectedProductHandlingUnitTypeMapping == null)
        {
            return;
        }

        this.ProductModel.ProductHandlingUnitTypeMappings.Remove(this.SelectedProductHandlingUnitTypeMapping);
        await Task.CompletedTask;
    }
    protected bool CanRemoveProductHandlingUnitTypeMapping() => this.SelectedProductHandlingUnitTypeMapping != null;

    #endregion

    #region Pack Spec Product

    [RelayCommand]
    protected async Task AddPackSpecProduct()
    {
        var dialog = new PackSpecProductDetailDialog(packSpecProduct: null);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        this.ProductModel.PackSpecProducts.Add(new PackSpecProductModel(dialog.Result));
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanEditPackSpecProduct))]
    protected async Task EditPackSpecProduct()
    {
        if (this.SelectedPackSpecProduct == null)
        {
            return;
        }
        var packSpecProduct = this.SelectedPackSpecProduct.GetEntity();
        var packSpecProductClone = packSpecProduct.GetClone();
        var dialog = new PackSpecProductDetailDialog(packSpecProduct: packSpecProductClone);
        var result = dialog.ShowDialog();

        if (result != true || dialog.Result == null)
        {
            return;
        }

        var index = this.ProductModel.PackSpecProducts.IndexOf(this.SelectedPackSpecProduct);
        if (index != -1)
        {
            this.ProductModel.PackSpecProducts[index] = new PackSpecProductModel(dialog.Result);
        }
        await Task.CompletedTask;
    }

    protected bool CanEditPackSpecProduct() => this.SelectedPackSpecProduct != null;

    [RelayCommand(CanExecute = nameof(CanRemovePackSpecProduct))]
    protected async Task RemovePackSpecProduct()
    {
        if (this.SelectedPackSpecProduct == null)
        {
            return;
        }

        this.ProductModel.PackSpecProducts.Remove(this.SelectedPackSpecProduct);
        await Task.CompletedTask;
    }
    protected bool CanRemovePackSpecProduct() => this.SelectedPackSpecProduct != null;

    #endregion

    #region Save/Delete

    protected bool Validate(Product product)
    {
        var res = _productValidator.Validate(product);
        if (!res.IsValid)
        {
            _messageDialogManager.Show(res.Reason, "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Checks that no other product already uses the reference. The lookup uses the model's
    /// Reference, and a match with the model's own Id counts as no conflict, so re-saving an
    /// existing product passes.
    /// </summary>
    public async Task<bool> ValidateDatabase(Product product)
    {
        var checkProduct = await this._productService.FindByReferenceAsync(this.ProductModel.Reference);
        if ((checkProduct != null) && checkProduct.Id != this.ProductModel.Id)
        {
            _messageDialogManager.Show("Referencia já existe", "Erro Validação", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Saves the current product. Supplier rows without a supplier are removed first, walking
    /// backwards so RemoveAt does not shift rows not yet visited. For example, with rows [A, null,
    /// B, null], indexes 3 and then 1 are removed, leaving [A, B].
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save()
    {
        for (var i = ProductModel.ProductSuppliers.Count - 1; i >= 0; i--)
        {
            if (ProductModel.ProductSuppliers[i].Supplier == null)
            {
                ProductModel.ProductSuppliers.RemoveAt(i);
            }
        }

        var product = this.ProductModel.GetEntity();
        // For packaged eggs the size mappings are rebuilt wholesale from the ticked sizes and
        // replace whatever the entity carried. For other types the entity's mappings are left as
        // they came from the model.
        if (product.ProductType?.Code == "packagedegg")
        {
            product.ProductEggSizeMappings = SelectedEggSizes.Select(es => new ProductEggSizeMapping
            {
                ProductId = product.Id,
                EggSizeId = es.Id
            }).ToList();
        }
        if (!this.Validate(product))
        {
            return;
        }
        // The success message is chosen before saving, because a new product has an Id only after
        // SaveAsync.
        var message = product.Id == null ? "Registo Criado!" : "Registo Atualizado!";

        try
        {
            if (!await this.ValidateDatabase(product))
            {
                return;
            }
            product = await this._productService.SaveAsync(product);
            // Reloading by the returned Id replaces the model with the stored state. That resets
            // IsChanged, so Save becomes disabled and Delete and Duplicate become available for a
            // newly created product.
            await this.LoadProductAsync(product.Id.Value);
            this._toastManager.Show(message, "Successo", "WindowArea");
        }
        catch (Exception e)
        {
            // Collects the message of each exception in the inner-exception chain, one per line.
            // For example, an outer failure wrapping a database error shows both messages,
            // outermost first.
            var sb = new System.Text.StringBuilder();
            while (e != null)
            {
                sb.AppendLine(e.Message);
                e = e.InnerException;
            }
            this._messageDialogManager.Show("Erro: " + sb, "Erro", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
        }
    }
    /// <summary>
    /// Save is available only while the current model reports unsaved changes.
    /// </summary>
    private bool CanSave() => this.ProductModel.IsChanged;

    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke();
    }
    #endregion

    #region Shortcuts

    [RelayCommand]
    void New() => PrepareNewProduct();

    [RelayCommand(CanExecute = "CanDuplicate")]
    void Duplicate() => this.DuplicateProduct();

    #endregion

    #region Delete
    /// <summary>
    /// Delete and Duplicate need a stored product, which is identified by a non-null Id.
    /// </summary>
    protected bool CanDelete() => ProductModel.Id.HasValue;
    protected bool CanDuplicate() => ProductModel.Id.HasValue;

    /// <summary>
    /// Asks for confirmation, deletes the stored product and then clears the form to a new product.
    /// On failure only the outer exception message is shown and the current product stays loaded.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        var res = _messageDialogManager.Show("Tem a certeza que quer apagar este produto?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Question);
        if (res != MessageDialogResult.Yes)
        {
            return;
        }

        try
        {
            await this._productService.DeleteAsync(this.ProductModel.GetEntity());
            this.PrepareNewProduct();
            return;
        }
        catch (Exception e)
        {
            _messageDialogManager.Show("Erro ao apagar produto: " + e.Message, "Apagar Produto", MessageDialogButton.OK, MessageDialogIcon.Exclamation);
        }
    }
    #endregion

    #region Navigation
    /// <summary>
    /// The navigation commands load a neighbouring or boundary product and skip reloading when the
    /// result is the product already shown. So at either end of the list nothing happens, while any
    /// other move discards unsaved edits on the current model.
    /// </summary>
    [RelayCommand]
    private async Task First()
    {
        var item = await this._productService.GetFirstAsync();
        if (item == null || item.Id == this.ProductModel.Id)
        {
            return;
        }

        await this.LoadProductAsync(item.Id.Value);
    }

    /// <summary>
    /// Next and Previous need a stored current product to move from, so they do nothing on a new
    /// unsaved product.
    /// </summary>
    [RelayCommand]
    private async Task Next()
    {
        if (this.ProductModel.Id == null)
        {
            return;
        }

        var item = await this._productService.GetNextAsync(this.ProductModel.Id.Value);
        if (item == null || item.Id == this.ProductModel.Id)
        {
            return;
        }

        await this.LoadProductAsync(item.Id.Value);
    }

    [RelayCommand]
    private async Task Previous()
    {
        if (this.ProductModel.Id == null)
        {
            return;
        }

        var item = await this._productService.GetPreviousAsync(this.ProductModel.Id.Value);
        if (item == null || item.Id == this.ProductModel.Id)
        {
            return;
        }

        await this.LoadProductAsync(item.Id.Value);
    }

    [RelayCommand]
    private async Task Last()
    {
        var item = await this._productService.GetLastAsync();
        if (item == null || item.Id == this.ProductModel.Id)
        {
            return;
        }

        await this.LoadProductAsync(item.Id.Value);
    }
    #endregion Navigation

    #endregion

    #region Private Methods

    /// <summary>
    /// Runs the startup sequence: lookups first, then either a blank product or the requested one.
    /// Any failure, including a product that is not found, is logged and shown to the user, and
    /// then RequestClose asks the view to close because the form cannot be used.
    /// </summary>
    async Task InitializeAsync(Guid? productId)
    {
        try
        {
            await this.RefreshDataAsync();
            if (productId == null)
            {
                this.PrepareNewProduct();
                return;
            }
            await this.LoadProductAsync(productId.Value);
            return;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Erro ao inicializar ProductDetailVM");
            _messageDialogManager.Show(e.Message, "", MessageDialogButton.OK, MessageDialogIcon.Information);
            this.RequestClose?.Invoke();
        }
    }

    #endregion Private Methods
}
