namespace Backoffice.UI.ViewModels;

/// <summary>Marks a view model as the index screen of T.</summary>
public interface IEntityIndexVM<T> where T : class;
