/*
 * Backs a window for managing report layout files grouped by report type. It loads the types,
 * selects the first one, and that selection change loads the matching files. A change event for
 * any ReportFile also reloads the file list, until UnregisterHandlers removes the subscription.
 * The commands add, duplicate, rename, delete, view or edit the selected file, and each one that
 * changes data reloads the list afterwards. Whether a file is internal decides which commands are
 * enabled: internal files can only be viewed, and other files can be edited, renamed and deleted.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Backoffice.UI.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reporting.Interfaces;
using Reporting.Services;
using Shared.Client.Enums;
using Shared.Client.Interfaces;
using Shared.Common.Dtos.Print;
using Shared.Data.Entities;
using Shared.DI.Infrastructure;
using Shared.Events;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Backoffice.UI.ViewModels;

public partial class ReportIndexVM : ObservableObject
{
  private readonly IEntityEventStore   _entityEventStore;
  private readonly IMessageDialogManager _messageDialogManager;
  private readonly IReportFileService  _reportFileService;
  private readonly ReportTypeService   _reportTypeService;
  private readonly IReportManager      _reportManager;
  private readonly IUIThreadHelper     _uiThreadHelper;
  /// <summary>
  /// Kept in a field because unregistering needs the same delegate instance that was registered.
  /// </summary>
  private readonly Action<EntityChangedEvent<ReportFile>> _reportFileChangedHandler;

  /// <summary>
  /// Set by the owner; used as the Owner of the name dialog.
  /// </summary>
  public Window                       Window            { get; set; }
  public event Action?                RequestClose;
  public ObservableCollection<ReportType> ReportTypes   { get; } = [];
  public ObservableCollection<ReportFile> ReportFiles   { get; } = [];

  [ObservableProperty]
  private ReportType?                 selectedReportType;

  /// <summary>
  /// Changing the selection re-evaluates CanExecute of the five file commands, so buttons follow
  /// the selected file's IsInternal flag.
  /// </summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(ViewCommand))]
  [NotifyCanExecuteChangedFor(nameof(EditCommand))]
  [NotifyCanExecuteChangedFor(nameof(DuplicateCommand))]
  [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
  [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
  private ReportFile?                 selectedReportFile;

  public ReportIndexVM()
  {
    _entityEventStore     = ServiceLocator.GetRequiredService<IEntityEventStore>();
    _messageDialogManager = ServiceLocator.GetRequiredService<IMessageDialogManager>();
    _reportFileService    = ServiceLocator.GetRequiredService<IReportFileService>();
    _reportTypeService    = ServiceLocator.GetRequiredService<ReportTypeService>();
    _reportManager        = ServiceLocator.GetRequiredService<IReportManager>();
    _uiThreadHelper       = ServiceLocator.GetRequiredService<IUIThreadHelper>();

    // This async lambda runs as async void with no caller to observe failures, so any exception is
    // caught here and shown instead of escaping.
    _reportFileChangedHandler = async _ =>
    {
      try
      {
        await RefreshReportFiles();
      }
      catch (Exception ex)
      {
        _messageDialogManager.Show($"Erro ao carregar relatórios: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
      }
      return;
    };
    _entityEventStore.RegisterHandler(_reportFileChangedHandler);

    // Not awaited, so the constructor returns before data is loaded; InitializeAsync catches and
    // shows its own errors.
    InitializeAsync();
  }

  public void UnregisterHandlers() => _entityEventStore.UnregisterHandler(_reportFileChangedHandler);

  private async Task InitializeAsync()
  {
    try
    {
      // At this point SelectedReportType is still null, so the files half of the refresh returns
      // at once. The files load only when the first type is selected below, through
      // OnSelectedReportTypeChanged.
      await RefreshDataAsync();

      if (ReportTypes.Any())
        SelectedReportType = ReportTypes.First();
    }
    catch (Exception ex)
    {
      _messageDialogManager.Show($"Erro ao inicializar: {ex.Message}", "Erro", MessageDialogButton.OK, MessageDialogIcon.Error);
    }
  }

  private async Task RefreshDataAsync()
  {
    await Task.WhenAll(
      RefreshReportTypes(),
      RefreshReportFiles()
    );
  }

  public async Task RefreshReportTypes()
  {
    // Fetching and filling both run through the UI-thread helper, because ReportTypes is bound
    // collection state.
    await _uiThreadHelper.RunOnUIThreadAsync(async () =>
    {
      var types = await _reportTypeService.GetAllAsync();

      ReportTypes.Clear();

      foreach (var type in types)
        ReportTypes.Add(type);

    });
  }

  public async Task RefreshReportFiles()
  {
    if (SelectedReportType == null)
      return;

    // Loads every file and filters by type in memory afterwards; only the collection update is
    // sent to the UI thread.
    var reportFiles = await _reportFileService.GetAllAsync(false);

    _uiThreadHelper.RunOnUIThread(() =>
    {
      // Remembers the selected file's Id before Clear, because clearing drops the selected object
      // from the list.
      var selectedReportFileId = SelectedReportFile?.Id;

      ReportFiles.Clear();

      // Checked again because the selected type can change while the fetch above is awaited. The
      // list is then left empty.
      if (SelectedReportType == null)
        return;

      // Internal files sort first (key 0) and the rest after (key 1), then by name. For example,
      // internal "B" and non-internal "A" list as B, A.
      foreach (var file in reportFiles
        .Where(r => r.ReportTypeId == SelectedReportType.Id)
        .OrderBy(r => !r.IsInternal ? 1 : 0)
        .ThenBy(r => r.Name).ToList())
        ReportFiles.Add(file);

      // Restores the previous selection by Id, or falls back to the first file, or null when the
      // list is empty. A deleted file therefore hands selection to the first row.
      SelectedReportFile = selectedReportFileId != null ?
        ReportFiles.FirstOrDefault(r => r.Id == selectedReportFileId) ?? ReportFiles.FirstOrDefault() :
        ReportFiles.FirstOrDefault();
    });
  }

  /// <summary>
  /// Called after SelectedReportType changes, so every type switch reloads the file list for that
  /// type.
  /// </summary>
  async partial void OnSelectedReportTypeChanged(ReportType? oldValue, ReportType? newValue)
  {
    await RefreshReportFiles();
  }

  /// <summary>
  /// Returns null when the dialog is cancelled or the entered name is blank, so callers only need
  /// to test for null or whitespace.
  /// </summary>
  private string? PromptForNewName(string? defaultName = null, bool selectText = false)
  {
    var dlg = new ReportNameDialog(defaultName, selectText) { Owner = Window };

    if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Result))
      return null;

    return dlg.Result;
  }

  /// <summary>
  /// Maps a report type id to a data source name and an empty list of the matching print DTO, which
  /// the designer uses to know the data shape. For an unknown id it shows a message and returns
  /// null, and both callers then stop.
  /// </summary>
  private Dictionary<string, IEnumerable>? MakeSampleData(string reportTypeId)
  {
    var result = new Dictionary<string, IEnumerable>();

    switch (reportTypeId)
    {
      case "documents":
        result.Add("Document", new List<DocumentPrintDto>());
        break;

      case "palletlabels":
        result.Add("PalletLabel", new List<HandlingUnitPrintDto>());
        break;

      case "packaginglabels":
        result.Add("PackagingLabel", new List<PackagingLabelDto>());
        break;

      case "productlabels":
        result.Add("ProductLabel", new List<ProductPrintDto>());
        break;

      case "productlabellist":
        result.Add("ProductLabels", new List<ProductPrintDto>());
        break;

      default:
      {
        _messageDialogManager.Show("Tipo de relatório desconhecido.");
        return null;
      }
    }

    return result;
  }



  [RelayCommand]
  public async Task Add()
  {
    if (SelectedReportType == null) return;

    var name = PromptForNewName();
    if (string.IsNullOrWhiteSpace(name)) return;

    var file = new ReportFile
    {
      Name = name,
      ReportTypeId = SelectedReportType.Id
    };

    file = await _reportFileService.AddAsync(file);
    await RefreshReportFiles();
  }

  /// <summary>
  /// Enabled only for internal files, which open read-only.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanView))]
  protected async Task View()
  {
    if (SelectedReportFile == null)
      return;

    var reportFile = await _reportFileService.FindByIdAsync(SelectedReportFile.Id, true);

    if (reportFile == null)
      return;

    var sampleData = MakeSampleData(reportFile.ReportTypeId);

    if (sampleData == null)
      return;

    // The save callback does nothing and the final flag is true. Edit below passes a saving
    // callback and false.
    await _reportManager.Design(reportFile, sampleData, async (reportFile) =>
    {
      await Task.CompletedTask;
    }, true);
  }

  protected bool CanView()
  {
    if (SelectedReportFile == null)
      return false;

    if (!SelectedReportFile.IsInternal)
      return false;

    return true;
  }

  /// <summary>
  /// Enabled only for non-internal files.
  /// </summary>
  [RelayCommand(CanExecute = nameof(CanEdit))]
  protected async Task Edit()
  {
    if (SelectedReportFile == null)
      return;

    // The file is fetched again by Id with true as the second argument rather than using the list
    // item.
    var reportFile = await _reportFileService.FindByIdAsync(SelectedReportFile.Id, true);

    if (reportFile == null)
      return;

    var sampleData = MakeSampleData(reportFile.ReportTypeId);

    if (sampleData == null)
      return;

    // When the designer invokes this callback, it stores the edited file and reports success or
    // failure in a dialog.
    await _reportManager.Design(reportFile, sampleData, async (reportFile) =>
    {
      try
      {
        await _reportFileService.UpdateAsync(reportFile);
        _messageDialogManager.Show("Relatório guardado");
      }
      catch (Exception ex)
      {
        _messageDialogManager.Show($"Erro ao guardar Relatório: {ex.Message}");
      }
    }, false);
  }

  protected bool CanEdit()
  {
    if (SelectedReportFile == null)
      return false;

    if (SelectedReportFile.IsInternal)
      return false;

    return true;
  }

  [RelayCommand(CanExecute = nameof(CanDuplicate))]
  public async Task Duplicate()
  {
    if (SelectedReportType == null) return;
    if (SelectedReportFile == null) return;

    // Strips all leading underscores and the extension, then appends "Copia". For example,
    // "_Fatura.frx" becomes "FaturaCopia".
    var defaultName = Path.GetFileNameWithoutExtension(SelectedReportFile.Name.TrimStart('_')) + "Copia";
    var name = PromptForNewName(defaultName);
    if (string.IsNullOrWhiteSpace(name)) return;

    await _reportFileService.DuplicateAsync(SelectedReportFile.Id, name);
    await RefreshReportFiles();
  }

  protected bool CanDuplicate()
  {
    if (SelectedReportType == null) return false;
    if (SelectedReportFile == null) return false;

    return true;
  }

  [RelayCommand(CanExecute = nameof(CanRename))]
  public async Task Rename()
  {
    if (SelectedReportType == null) return;
    if (SelectedReportFile == null) return;
    // Repeats the CanRename checks, so an internal file is never renamed even if the command runs.
    if (SelectedReportFile.IsInternal) return;

    var name = PromptForNewName(SelectedReportFile.Name.TrimStart('_'), true);
    if (string.IsNullOrWhiteSpace(name)) return;

    var newReportFile = await _reportFileService.RenameAsync(SelectedReportFile.Id, name);
    await RefreshReportFiles();

    // Selects by the Id returned from RenameAsync. After the refresh, the earlier selection may
    // point at the previous Id.
    SelectedReportFile = ReportFiles.FirstOrDefault(f => f.Id == newReportFile.Id);
  }

  protected bool CanRename()
  {
    if (SelectedReportType == null) return false;
    if (SelectedReportFile == null) return false;
    if (SelectedReportFile.IsInternal) return false;

    return true;
  }

  [RelayCommand(CanExecute = nameof(CanDelete))]
  public async Task Delete()
  {
    if (SelectedReportFile == null) return;

    // Nothing is deleted unless the user answers Yes.
    var result = _messageDialogManager.Show("Tem a certeza que quer apagar este relatório?", "Confirmação", MessageDialogButton.YesNo, MessageDialogIcon.Question);

    if (result != MessageDialogResult.Yes) 
      return;

    try
    {
      await _reportFileService.DeleteAsync(SelectedReportFile);
    }
    catch (Exception ex)
    {
      _messageDialogManager.Show($"Erro ao apagar relatório: {ex.Message}", "Apagar Relatório", MessageDialogButton.OK, MessageDialogIcon.Error);
      // Returns before the refresh, so the list stays as it was when deletion fails.
      return;
    }
    await RefreshReportFiles();
  }

  protected bool CanDelete()
  {
    if (SelectedReportFile == null) return false;
    if (SelectedReportFile.IsInternal) return false;

    return true;
  }

  [RelayCommand]
  public async Task Refresh()
  {
    await RefreshReportFiles();
  }

  /// <summary>
  /// Only raises RequestClose; closing is left to whoever subscribes.
  /// </summary>
  [RelayCommand]
  public void Close()
  {
    RequestClose?.Invoke();
  }
}
