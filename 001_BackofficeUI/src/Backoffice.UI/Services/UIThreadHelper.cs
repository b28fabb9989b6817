/*
 * Runs actions on the application's UI thread, either blocking the caller or as an awaitable task.
 */
using System.Windows;
using Shared.Interfaces;

namespace Backoffice.UI.Services;

public class UIThreadHelper : IUIThreadHelper
{
    public void RunOnUIThread(Action action) => Application.Current.Dispatcher.Invoke(action);

    public Task RunOnUIThreadAsync(Action action) => Application.Current.Dispatcher.InvokeAsync(action).Task;

    /// <summary>
    /// The first await yields the inner task once dispatched; the second waits for it to finish.
    /// </summary>
    public async Task RunOnUIThreadAsync(Func<Task> action) => await await Application.Current.Dispatcher.InvokeAsync(action);
}
