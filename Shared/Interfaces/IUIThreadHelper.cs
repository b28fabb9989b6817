/*
 * Runs an action on the UI thread, with awaitable forms for plain and async work.
 */
namespace Shared.Interfaces;

public interface IUIThreadHelper
{
    void RunOnUIThread(Action action);

    Task RunOnUIThreadAsync(Action action);

    Task RunOnUIThreadAsync(Func<Task> action);
}
