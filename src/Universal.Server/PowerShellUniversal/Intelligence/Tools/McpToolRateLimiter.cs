/*
 * Counts tool calls in a sliding one-minute window shared by every caller of one instance,
 * refusing a call once the window already holds the limit.
 */
namespace PowerShellUniversal.Intelligence.Tools;

public class McpToolRateLimiter
{
    readonly Queue<DateTime> _requests = new();
    readonly Lock _lock = new();

    public bool TryAcquire(int requestsPerMinute)
    {
        // Zero or a negative limit disables limiting, and the call is not recorded.
        if (requestsPerMinute <= 0)
        {
            return true;
        }

        // This limits total tool-call throughput, not per-caller fairness.
        lock (_lock)
        {
            var oldest = DateTime.UtcNow.AddMinutes(-1);
            while (_requests.TryPeek(out var timestamp) && timestamp <= oldest)
            {
                _requests.Dequeue();
            }

            // A refused call is not queued, so it does not count against later calls.
            if (_requests.Count >= requestsPerMinute)
            {
                return false;
            }

            _requests.Enqueue(DateTime.UtcNow);
            return true;
        }
    }
}
