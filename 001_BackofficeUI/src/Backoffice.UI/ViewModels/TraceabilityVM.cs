/*
 * Builds a traceability tree of finished-product lots for display. Lots matching the selected
 * product and lot-code search are grouped by trade lot, and each trade lot becomes a root node
 * whose children are its stock movements. Movements of OP documents on a virtual location expand
 * recursively into the outbound movements into virtual locations of the same document. Product or
 * lot-code changes go through a debounced refresh, and each refresh cancels the previous one
 * through a shared, lock-guarded token source before rebuilding the tree on the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Client.Wpf.BackofficeWindows;
using Shared.Data.Entities;
using Shared.Data.Filters;
using Shared.Data.Models;
using Shared.Interfaces;
using System.Collections.ObjectModel;
using System.Threading.Channels;
using System.Windows;
using ThrottleDebounce;

namespace Backoffice.UI.ViewModels;

/// <summary>
/// One node of the tree: a trade-lot root (only DocumentCode set) or a stock movement, with nested
/// consumptions in Children.
/// </summary>
public class TraceabilityLot
{
	public required string DocumentCode { get; set; }
	public string ProductName { get; set; } = string.Empty;
	public string LotCode { get; set; } = string.Empty;
	public DateTime? Date { get; set; }
	public Decimal Quantity { get; set; }
	public string OriginLocationName { get; set; } = string.Empty;
	public string DestinationLocationName { get; set; } = string.Empty;
	public List<TraceabilityLot> Children { get; set; } = new();
}

public partial class TraceabilityVM : ObservableObject
{
	private readonly IDocumentService _documentService;
	private readonly IInventoryService _inventoryService;
	private readonly ILotService _lotService;
	private readonly IMessageDialogManager _messageDialogManager;
	private readonly IProductService _productService;
	private readonly IUIThreadHelper _uiThreadHelper;

	private CancellationTokenSource? _refreshCts;
	/// <summary>
	/// Wraps RefreshLots so only the trailing call of a 200 ms burst runs.
	/// </summary>
	private readonly RateLimitedFunc<Task> _refreshLotsDebounced;
	private readonly object _refreshCtsLock = new();

	public ObservableCollection<TraceabilityLot> Items { get; } = new();

	public TraceabilityVM(IDocumentService documentService, IInventoryService inventoryService, ILotService lotService, IMessageDialogManager messageDialogManager, IProductService productService, IUIThreadHelper uiThreadHelper)
	{
		// initial values
		this._documentService = documentService;
		this._inventoryService = inventoryService;
		this._lotService = lotService;
		this._messageDialogManager = messageDialogManager;
		this._productService = productService;
		_uiThreadHelper = uiThreadHelper;

		// debouncers
		_refreshLotsDebounced = Debouncer.Debounce(RefreshLots, TimeSpan.FromMilliseconds(200), leading: false, trailing: true);

		// initialization of async
		InitializeAsync();
	}

	[ObservableProperty]
	private Product selectedProduct;

	[ObservableProperty]
	private string lotCode = string.Empty;

	private async Task InitializeAsync()
	{
		try
		{
			await RefreshLots();
		}
		catch (Exception ex)
		{
			_messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
		}
	}

	/// <summary>
	/// Turns one movement into a node, recursing into consumed movements. Quantity is made
	/// absolute, so a movement of -5 shows 5.
	/// </summary>
	private async Task<TraceabilityLot> BuildTraceabilityLotAsync(StockMovement movement)
	{
		TraceabilityLot fptl = new()
		{
			DocumentCode = movement.Document.Barcode,
			ProductName = movement.Product.Name,
			Date = movement.Date,
			LotCode = movement.Lot?.Code ?? string.Empty,
			Quantity = Math.Abs(movement.Quantity),
			OriginLocationName = movement.FromLocation?.Name ?? string.Empty,
			DestinationLocationName = movement.ToLocation?.Name ?? string.Empty
		};
		// Only OP documents on a virtual location get children; every other movement stays a leaf.
		if (movement.Document.DocumentTypeId == DocumentType.OPId && movement.Location.IsVirtual)
		{
			var filter = new InventoryFilter()
			{
				DocumentId = movement.Document.Id!.Value,
				IncludeVirtual = true
			};

			var history = await _inventoryService.GetStockHistoryAsync(filter);
			if (movement.ProductionBatch != null)
			{
				// With a production batch set, history is narrowed to that batch, and entries
				// without a batch are dropped.
				history = history.Where(cm =>
				{
					if (cm.ProductionBatch != null)
					{
						return cm.ProductionBatch.Id == movement.ProductionBatch.Id;
					}
					return false;
				}).ToList();
			}

			// Consumptions are outbound movements whose destination is virtual; each is expanded
			// in turn and may itself have children.
			var consumptions = history.Where(cm => cm.Direction == Data.Entities.Enums.StockMovementDirection.Outbound && (cm.ToLocation?.IsVirtual ?? false)).ToList();
			foreach (var c in consumptions)
			{
				var ftl = await BuildTraceabilityLotAsync(c);
				fptl.Children.Add(ftl);
			}
		}
		return fptl;
	}

	private async Task RefreshLotsDebounced()
	{
		// A null result from Invoke is replaced by a completed task so the await does not fail.
		await (_refreshLotsDebounced.Invoke() ?? Task.CompletedTask);
	}
	private async Task RefreshLots()
	{
		CancellationToken ct;
		// Cancels and replaces the previous refresh's token under the lock, so an older refresh
		// still running sees cancellation at its next check.
		lock (_refreshCtsLock)
		{
			_refreshCts?.Cancel();
			_refreshCts?.Dispose();
			_refreshCts = new CancellationTokenSource();
			ct = _refreshCts.Token;
		}

		await _uiThreadHelper.RunOnUIThreadAsync(async () =>
		{
			// Checked again after switching to the UI thread, since a newer refresh may have
			// started meanwhile.
			if (ct.IsCancellationRequested) return;

			Items.Clear();

			var filter = new LotFilter
			{
				LotTypeId = LotType.FinishedProductId,
				ProductId = SelectedProduct?.Id,
				TradeLotCodeSearch = LotCode,
			};

			var lots = await _lotService.GetAllAsync(filter, include: [nameof(Lot.TradeLot)]);

			// Group lots by TradeLot
			var groupedLots = lots
				.GroupBy(l => l.TradeLotId)
				.ToDictionary(g => g.First().TradeLot!, g => g.ToList());

			foreach (var (tradeLot, lotsForTradeLot) in groupedLots)
			{
				// These checks abandon this refresh as soon as a newer one starts; the newer
				// refresh clears Items itself.
				if (ct.IsCancellationRequested) return;

				var rtl = new TraceabilityLot
				{
					DocumentCode = tradeLot.Code,
				};

				var allHistory = new List<StockMovement>();

				foreach (var lot in lotsForTradeLot)
				{
					if (ct.IsCancellationRequested) return;

					var filterHistory = new InventoryFilter
					{
						LotCode = lot.Code,
						ProductId = lot.ProductId!.Value,
						IncludeVirtual = true,
					};
					var lotHistory = await _inventoryService.GetStockHistoryAsync(filterHistory);
					allHistory.AddRange(lotHistory ?? new List<StockMovement>());
				}

				if (ct.IsCancellationRequested) return;

				// Keeps outbound movements and any movement of an EX document, newest first.
				var orderedHistory = allHistory
					.Where(sm => sm.Direction == Data.Entities.Enums.StockMovementDirection.Outbound || sm.Document.DocumentTypeId == DocumentType.EXId)
					.OrderByDescending(sm => sm.Date)
					.ToList();

				foreach (var history in orderedHistory)
				{
					if (ct.IsCancellationRequested) return;

					var fptl = await BuildTraceabilityLotAsync(history);
					rtl.Children.Add(fptl);
				}

				if (ct.IsCancellationRequested) return;

				// The root is added only once all its children are built.
				Items.Add(rtl);
			}
		});
	}


	private Product? ShowProductSearchWindow()
	{
		var window = new ProductSearchWindow();
		var result = window.ShowDialog();
		// ShowDialog returns a nullable bool; only true with a non-null Result counts as a choice.
		if (result is true && window.Result != null)
		{
			return window.Result;
		}
		return null;
	}

	[RelayCommand]
	private void ProductSearch()
	{
		var selectedProduct = ShowProductSearchWindow();
		if (selectedProduct == null)
		{
			return;
		}
		SelectedProduct = selectedProduct;
	}


	[RelayCommand]
	private void ProductClear()
	{
		SelectedProduct = null;
	}

	[RelayCommand]
	private async Task Close()
	{
		await Task.CompletedTask;
	}

	/// <summary>
	/// Both property handlers go through the debouncer, so rapid typing causes one refresh 200 ms
	/// after the last change.
	/// </summary>
	async partial void OnSelectedProductChanged(Product oldValue, Product newValue)
	{
		await RefreshLotsDebounced();
	}
	async partial void OnLotCodeChanged(string oldValue, string newValue)
	{
		await RefreshLotsDebounced();
	}
}
