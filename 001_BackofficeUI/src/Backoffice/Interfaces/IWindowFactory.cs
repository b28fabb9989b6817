namespace Backoffice.Interfaces;

/// <summary>The window factory the index screens are given; the screens still create their windows themselves.</summary>
public interface IWindowFactory;
