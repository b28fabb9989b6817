namespace Shared.ImportExport.Services;

/// <summary>The export service the index screens are given; no screen exports yet.</summary>
public class ExportService;
