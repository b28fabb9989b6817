// Stand-in for the ThrottleDebounce package (not served by any registry here): Debounce returns a function that runs the given one
// only once the calls have paused for the wait (trailing), and also on the first call of a burst when leading.
namespace ThrottleDebounce;

public static class Debouncer
{
    public static RateLimitedFunc<TResult> Debounce<TResult>(Func<TResult> func, TimeSpan wait, bool leading = false, bool trailing = true)
        => new(func, wait, leading, trailing);
}
