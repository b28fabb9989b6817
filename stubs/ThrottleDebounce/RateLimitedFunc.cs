// Stand-in for the ThrottleDebounce package (not served by any registry here): the debounced function that Debouncer.Debounce returns.
namespace ThrottleDebounce;

public sealed class RateLimitedFunc<TResult> : IDisposable
{
    private readonly Func<TResult> _func;
    private readonly TimeSpan _wait;
    private readonly bool _leading;
    private readonly bool _trailing;
    private readonly Timer _timer;
    private readonly object _lock = new();
    private bool _waiting;
    private bool _pending;
    private TResult? _result;

    internal RateLimitedFunc(Func<TResult> func, TimeSpan wait, bool leading, bool trailing)
    {
        _func = func;
        _wait = wait;
        _leading = leading;
        _trailing = trailing;
        _timer = new Timer(_ => Elapsed());
    }

    /// <summary>Asks for a run; returns the result of the last run so far (default before any).</summary>
    public TResult? Invoke()
    {
        bool runNow;
        lock (_lock)
        {
            runNow = _leading && !_waiting;
            _pending = _trailing && !runNow;
            _waiting = true;
            _timer.Change(_wait, Timeout.InfiniteTimeSpan);
        }
        if (runNow)
            _result = _func();
        return _result;
    }

    private void Elapsed()
    {
        lock (_lock)
        {
            _waiting = false;
            if (!_pending)
                return;
            _pending = false;
        }
        _result = _func();
    }

    public void Dispose() => _timer.Dispose();
}
