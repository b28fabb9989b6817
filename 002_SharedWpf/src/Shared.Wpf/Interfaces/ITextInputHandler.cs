namespace Shared.Wpf.Interfaces;

/// <summary>
/// Defines a contract for handling text input events asynchronously.
/// </summary>
public interface ITextInputHandler
{
    /// <summary>
    /// Handles text input asynchronously.
    /// </summary>
    /// <param name="text">The text input to be processed.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task HandleTextInputAsync(string text);
}
