/*
 * Lets the user pick a printer, a pallet-label report and some of the handling units allocated to
 * one document's lines, then passes those units' identifiers to the document printing service. The
 * constructor resolves its services from the service locator, wires change tracking and starts
 * loading without awaiting it. Loading fills printers, non-internal reports and handling units
 * concurrently, then ticks every unit. A tick change on any row raises a HasAnySelectedItems
 * notification, which re-evaluates whether Confirm can run, as printer and report changes also do.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Services;
using Shared.Common;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Interfaces;
using Shared.Wpf.Components;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Backoffice.UI.Views.Dialogs
{
    [ObservableObject]
    public partial class PalletLabelsPrintDialog : BackofficeWindow
    {
        public string? Result;

        private readonly IDocumentService _documentService;
        private readonly DocumentPrintingService _documentPrintingService;
        private readonly Reporting.Interfaces.IPrintingService _printingService;
        private readonly Reporting.Interfaces.IReportFileService _reportFileService;
        private readonly IUIThreadHelper _uiThreadHelper;
        private readonly IMessageDialogManager _messageDialogManager;

        private readonly Guid _documentId;

        [ObservableProperty]
        private ObservableCollection<string> printers = new();

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
        private string? selectedPrinter;

        [ObservableProperty]
        private ObservableCollection<ReportFile> reports = new();

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
        private ReportFile? selectedReport;

        [ObservableProperty]
        private ObservableCollection<SelectableItem<HandlingUnit>> handlingUnits = new();

        /// <summary>
        /// Computed on each read with no backing field, so its change notification is raised by
        /// hand from OnSelectableItemPropertyChanged.
        /// </summary>
        public bool HasAnySelectedItems => HandlingUnits.Any(i => i.IsSelected);

        public PalletLabelsPrintDialog(Guid documentId)
        {
            InitializeComponent();
            // Points the XAML bindings at this window's generated properties and commands.
            DataContext = this;

            _documentPrintingService = ServiceLocator.GetRequiredService<DocumentPrintingService>();
            _documentService = ServiceLocator.GetRequiredService<IDocumentService>();
            _printingService = ServiceLocator.GetRequiredService<Reporting.Interfaces.IPrintingService>();
            _reportFileService = ServiceLocator.GetRequiredService<Reporting.Interfaces.IReportFileService>();
            _uiThreadHelper = ServiceLocator.GetRequiredService<IUIThreadHelper>();
            _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();

            _documentId = documentId;

            // Turns the manual HasAnySelectedItems notification into a ConfirmCommand CanExecute
            // refresh.
            this.PropertyChanged += PalletLabelsPrintDialog_PropertyChanged;
            // Bound to the collection instance created at field initialisation; the refresh keeps
            // that instance by clearing and re-adding rather than replacing it.
            HandlingUnits.CollectionChanged += HandlingUnits_CollectionChanged;

            // Not awaited, so the window can show before data arrives; LoadDataAsync catches its
            // own failures.
            LoadDataAsync();
        }

        private void PalletLabelsPrintDialog_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HasAnySelectedItems))
            {
                ConfirmCommand.NotifyCanExecuteChanged();
            }
        }

        private void HandlingUnits_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Detaches from removed rows and attaches to added ones, so each row's IsSelected
            // change reaches the dialog.
            if (e.OldItems != null)
            {
                foreach (SelectableItem<HandlingUnit> item in e.OldItems)
                {
                    item.PropertyChanged -= OnSelectableItemPropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (SelectableItem<HandlingUnit> item in e.NewItems)
                {
                    item.PropertyChanged += OnSelectableItemPropertyChanged;
                }
            }
        }

        private void OnSelectableItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is null)
            {
                return;
            }

            // Only tick changes matter; other row property changes are ignored.
            if (e.PropertyName == nameof(SelectableItem<HandlingUnit>.IsSelected))
            {
                OnPropertyChanged(nameof(HasAnySelectedItems));
            }
        }

        protected async Task LoadDataAsync()
        {
            try
            {
                await RefreshDataAsync();

                // The first refresh starts with no prior selection, so every row would begin
                // unticked without this loop; all units are ticked by default.
                foreach (var item in HandlingUnits)
                {
                    item.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                // Shows any failure from the three loads, including the document-not-found
                // exception, instead of letting it escape the unawaited call.
                _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
            }
        }

        protected async Task RefreshDataAsync()
        {
            // The three loads run concurrently; awaiting WhenAll rethrows a failure from any of
            // them.
            await Task.WhenAll(RefreshPrintersAsync(), RefreshReportsAsync(), RefreshHandlingUnitsAsync());
        }

        protected async Task RefreshPrintersAsync()
        {
            // The printer list is fetched on the calling thread; only the collection changes are
            // marshalled to the UI thread.
            var printers = _printingService.GetPrinters();

            await _uiThreadHelper.RunOnUIThreadAsync(() =>
            {
                Printers.Clear();
                foreach (var printer in printers)
                    Printers.Add(printer);
            });
        }

        protected async Task RefreshReportsAsync()
        {
            var reports = await _reportFileService.GetByTypeIdAsync("palletlabels", false);

            // Internal reports are not offered as choices.
            reports = reports.Where(pr => !pr.IsInternal).ToList();

            _uiThreadHelper.RunOnUIThread(() =>
            {
                Reports.Clear();
                foreach (var report in reports)
                    Reports.Add(report);
            });
        }

        protected async Task RefreshHandlingUnitsAsync()
        {
             // The include paths load allocations down to their destination handling units; a
             // missing document throws and is reported by LoadDataAsync.
             var document = await _documentService.FindByIdAsync(_documentId, "DocumentLines", "DocumentLines.DocumentLineAllocations", "DocumentLines.DocumentLineAllocations.DestinationHandlingUnit")
                ?? throw new InvalidOperationException("Document not found");

            // Flattens all allocations to their units, dropping nulls and keeping the first unit
            // per Id. For example, allocations to units A, B and A give [A, B]. Null lines or
            // allocations yield an empty list.
            List<HandlingUnit> handlingUnits = document.DocumentLines?
                                                .SelectMany(dl => dl.DocumentLineAllocations ?? [])
                                                .Where(dla => dla.DestinationHandlingUnit != null)
                                                .Select(dla => dla.DestinationHandlingUnit!)
                                                .DistinctBy(hu => hu.Id)
                                                .ToList() ?? [];

            // Captured before clearing so a refresh keeps ticks by unit Id. Units that are new, or
            // all units on the first load, come back unticked.
            var selectedHandlingUnitIds = HandlingUnits.Where(hi => hi.IsSelected)
                                                        .Select(hi => hi.Item.Id)
                                                        .ToHashSet();

            await _uiThreadHelper.RunOnUIThreadAsync(() =>
            {
                // Clearing and re-adding keeps the same collection instance, so the constructor's
                // CollectionChanged subscription stays attached.
                HandlingUnits.Clear();

                foreach (HandlingUnit handlingUnit in handlingUnits)
                {
                    bool isSelected = selectedHandlingUnitIds.Contains(handlingUnit.Id);
                    HandlingUnits.Add(new SelectableItem<HandlingUnit>(handlingUnit, isSelected));
                }
            });
        }

        private List<HandlingUnit> GetSelectedItems()
        {
            return HandlingUnits.Where(i => i.IsSelected).Select(i => i.Item).ToList();
        }

        [RelayCommand]
        private void Cancel()
        {
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = false;
        }

        [RelayCommand(CanExecute = nameof(CanConfirm))]
        private async Task Confirm()
        {
            // These guards repeat CanConfirm at execution time and return silently if a condition
            // no longer holds.
            if (string.IsNullOrWhiteSpace(SelectedPrinter))
                return;

            if (SelectedReport is null)
                return;

            var handlingUnits = GetSelectedItems();

            if (!handlingUnits.Any())
                return;

            // Duplicate identifiers are sent once. For example, two ticked units sharing
            // identifier X produce [X].
            var handlingUnitIdentifiers = handlingUnits.Select(i => i.HandlingUnitIdentifier).Distinct().ToList();

            // DialogResult is not set here, so the dialog stays open after printing.
            await _documentPrintingService.PrintPalletLabels(_documentId, SelectedPrinter, SelectedReport.Id, 1, handlingUnitIdentifiers);
        }

        /// <summary>
        /// Re-evaluated when SelectedPrinter or SelectedReport changes through
        /// NotifyCanExecuteChangedFor, and when HasAnySelectedItems is raised.
        /// </summary>
        private bool CanConfirm()
        {
            if (string.IsNullOrWhiteSpace(SelectedPrinter))
                return false;

            if (SelectedReport is null)
                return false;

            if (!HasAnySelectedItems)
                return false;

            return true;
        }
    }
}
