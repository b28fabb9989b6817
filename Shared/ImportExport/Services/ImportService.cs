namespace Shared.ImportExport.Services;

/// <summary>The import service the index screens are given; no screen imports yet.</summary>
public class ImportService;
