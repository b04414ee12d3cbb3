/*
 * Enforces a pausable timeout on top of a caller's cancellation token. A linked token source runs
 * the expiry callback whether the caller or the timer cancels it, and TimedOut is set only when
 * the caller's token was not the cause. Start arms the timer with the remaining budget, Pause
 * disarms it and deducts the elapsed time, Resume re-arms it or cancels at once when nothing is
 * left, and Stop disarms it.
 */
using System.Diagnostics;
using System.Threading;

namespace PowerShellUniversal.Automation.Middleware;

internal sealed class MiddlewareBudget : IDisposable
{
    private readonly CancellationTokenSource _source;
    private readonly CancellationTokenRegistration _registration;
    private readonly Stopwatch _stopwatch = new();
    private TimeSpan _remaining;

    public MiddlewareBudget(TimeSpan timeout, CancellationToken cancellationToken, Action onExpired)
    {
        _remaining = timeout;
        _source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _registration = _source.Token.Register(() =>
        {
            TimedOut = !cancellationToken.IsCancellationRequested;
            onExpired();
        });
    }

    public bool TimedOut { get; private set; }

    public void Start()
    {
        _stopwatch.Restart();
        _source.CancelAfter(_remaining);
    }

    public void Pause()
    {
        _source.CancelAfter(Timeout.InfiniteTimeSpan);
        // Example: a 5 s budget paused after 2 s leaves 3 s for the next Start. Reset stops a
        // second Pause without a Start from deducting the same time twice.
        _remaining -= _stopwatch.Elapsed;
        _stopwatch.Reset();
    }

    public void Resume()
    {
        if (_source.IsCancellationRequested)
            return;

        if (_remaining <= TimeSpan.Zero)
        {
            _source.Cancel();
            return;
        }

        Start();
    }

    public void Stop()
    {
        if (!_source.IsCancellationRequested)
            _source.CancelAfter(Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        _registration.Dispose();
        _source.Dispose();
    }
}
