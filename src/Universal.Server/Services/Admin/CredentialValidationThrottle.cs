using System;
using System.Collections.Generic;
using System.Linq;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Throttles credential validation attempts keyed by caller. Failures count
/// toward the configured limit for the caller until the window that started
/// with the first counted failure elapses. Calls that would push an exhausted
/// caller over the limit are rejected without invoking the validator.
/// Successful validations never consume any of the caller's allowance.
/// </summary>
internal sealed class CredentialValidationThrottle
{
    /// <summary>
    /// Shared throttle allowing five failures per caller per minute.
    /// </summary>
    public static CredentialValidationThrottle Shared { get; } = new(
        TimeProvider.System, maxFailures: 5, window: TimeSpan.FromMinutes(1));

    private sealed class Entry
    {
        public Entry(DateTimeOffset start) => Start = start;

        public DateTimeOffset Start { get; set; }

        public int Count { get; set; }

        public int InFlight { get; set; }
    }

    // Sized so a flood of unique-caller attempts cannot grow the tracking
    // dictionary (and every pruning scan) without bound. Entries whose window
    // has elapsed and that have no in-flight attempt are eligible for cleanup,
    // so pruning never weakens any caller's active rate-limit window.
    private const int PruneThreshold = 1024;

    private readonly Dictionary<string, Entry> failures;
    private readonly Lock gate;
    private TimeProvider time;
    private int maxFailures;
    private TimeSpan window;

    /// <summary>
    /// Initializes the throttle with the supplied time provider, failure budget
    /// and rate-limit window.
    /// </summary>
    public CredentialValidationThrottle(TimeProvider time, int maxFailures, TimeSpan window)
    {
        this.time = time;
        this.maxFailures = maxFailures;
        this.window = window;
        // Caller keys compare case-insensitively, so callers differing only in letter case share
        // one budget.
        failures = new(StringComparer.OrdinalIgnoreCase);
        gate = new();
    }

    /// <summary>
    /// Runs the validator unless the caller has exhausted its failure budget
    /// for the current window. Concurrent requests for the same caller share
    /// the budget even before validation finishes.
    /// </summary>
    public bool TryValidate(string caller, Func<bool> validate, out bool valid)
    {
        ArgumentNullException.ThrowIfNull(caller);
        ArgumentNullException.ThrowIfNull(validate);

        DateTimeOffset now = time.GetUtcNow();
        Entry entry;
        bool failed = false;

        using (gate.EnterScope())
        {
            // Drop entries whose window has elapsed and that have no in-flight
            // attempt before adding a new one, so unique callers cannot grow
            // the dictionary without bound.
            if (failures.Count >= PruneThreshold)
            {
                // The keys are materialized before removal because a dictionary cannot be modified
                // while it is being enumerated.
                foreach (string stale in failures
                    .Where(item => now - item.Value.Start >= window && item.Value.InFlight == 0)
                    .Select(item => item.Key)
                    .ToArray())
                {
                    failures.Remove(stale);
                }
            }

            if (!failures.TryGetValue(caller, out Entry? current))
            {
                entry = new(now);
                failures.Add(caller, entry);
            }
            else
            {
                entry = current;

                // An elapsed window is reset here, before the limit check, so a caller blocked in
                // an old window is admitted again on its first call after the window ends.
                if (now - entry.Start >= window)
                {
                    entry.Start = now;
                    entry.Count = 0;
                }
            }

            // In-flight attempts are counted as if they will fail, so with a limit of 5, three
            // recorded failures plus two pending validations reject a sixth concurrent call before
            // its result is known.
            if (entry.Count + entry.InFlight >= maxFailures)
            {
                valid = false;
                return false;
            }

            entry.InFlight++;
        }

        try
        {
            // The validator runs outside the lock so slow checks do not serialize unrelated
            // callers.
            valid = validate();
            failed = !valid;
            return true;
        }
        finally
        {
            DateTimeOffset completed = time.GetUtcNow();

            using (gate.EnterScope())
            {
                // The in-flight slot is released in finally, so a validator that throws gives back
                // its reserved allowance without counting a failure.
                entry.InFlight--;

                if (failed)
                {
                    // A completed failed validation starts a fresh rate-limit
                    // window if the original one elapsed during validation.
                    if (completed - entry.Start >= window)
                    {
                        entry.Start = completed;
                        entry.Count = 0;
                    }

                    entry.Count++;
                }

                // An entry with no counted failures and no in-flight attempt
                // carries no state, so it is removed.
                if (entry.Count == 0 && entry.InFlight == 0)
                {
                    // Removing by key relies on the entry still being the one mapped to the
                    // caller; pruning skips entries with in-flight attempts, so it cannot have
                    // been replaced meanwhile.
                    failures.Remove(caller);
                }
            }
        }
    }
}
