/*
 * Serializes configuration-file changes across nodes by running caller work under a database-held
 * lock, all inside ManagementModelMutation.RunWithConfigurationAsync. An async-local ownership
 * record lets nested calls on the same async flow run without taking the lock again, while any
 * other flow takes its own. A slow lock acquisition is logged once, and a long hold is logged
 * repeatedly by a timer. The untyped overload wraps its work to return a bool, so both overloads
 * share one implementation.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Nito.AsyncEx;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
    internal static class ConfigurationFileMutation
    {
        /// <summary>
        /// AsyncLocal values flow into awaited and child tasks, so a nested RunAsync sees the outer
        /// ownership. Restoring the previous value afterwards keeps sibling flows unaffected.
        /// </summary>
        private static readonly AsyncLocal<Ownership?> Current = new AsyncLocal<Ownership?>();

        /// <summary>
        /// After acquiring the lock, waits longer than this emit a warning.
        /// </summary>
        internal static readonly TimeSpan SlowAcquireThreshold = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long a cross-node lock may be held before a recurring warning starts: the window
        /// during which other nodes' configuration changes are blocked.
        /// </summary>
        internal static readonly TimeSpan LongHoldThreshold = TimeSpan.FromSeconds(60);

        /// <param name="lockWhenDisabled">
        /// Takes the configuration file lock even while the file sync is disabled.
        /// </param>
        public static Task<T> RunAsync<T>(
            IDatabase database, IConfigurationFileSync files, Func<Task<T>> work,
            CancellationToken cancellationToken = default, ILogger? logger = null,
            bool lockWhenDisabled = false)
        {
            // Forwards with the default hold threshold. The internal overload lets callers pass a
            // different threshold.
            return RunAsync(database, files, work, logger, LongHoldThreshold, cancellationToken, lockWhenDisabled);
        }

        internal static Task<T> RunAsync<T>(
            IDatabase database, IConfigurationFileSync files, Func<Task<T>> work,
            ILogger? logger, TimeSpan longHoldThreshold, CancellationToken cancellationToken,
            bool lockWhenDisabled = false)
        {
            return ManagementModelMutation.RunWithConfigurationAsync(async () =>
            {
                // The file sync is disabled or absent: nothing to publish, and nothing to serialize.
                if (files is null || (!lockWhenDisabled && !files.Enabled))
                {
                    return await work();
                }

                // Nested work on this same execution context is already serialized by the outer
                // publish. Another context has a separately owned publish, even within one process.
                Ownership? currentOwnership = Current.Value;
                // A task that captured the ownership and outlives the outer call sees Active false
                // once the outer call ends. It then takes its own lock instead of assuming it is
                // still covered.
                if (currentOwnership is { Active: true })
                {
                    // A nested call must use the same store instance as the outer one, or it
                    // throws.
                    if (!ReferenceEquals(currentOwnership.Files, files))
                    {
                        throw new InvalidOperationException("A managed-file mutation cannot switch file stores.");
                    }
                    return await work();
                }

                // The fallback applies only to the concrete ConfigurationFileSync type. Otherwise
                // logger stays null and every warning and the watchdog are skipped.
                logger ??= (files as ConfigurationFileSync)?.Logger;
                Stopwatch acquired = Stopwatch.StartNew();
                IAsyncDisposable? databaseLock;
                try
                {
                    databaseLock = await database.AcquireConfigurationFileLockAsync(cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    // Failures not caused by cancellation are logged with the wait time and then
                    // rethrown. Exceptions raised after cancellation propagate without being
                    // logged.
                    logger?.LogWarning(ex, "Failed to acquire the configuration file lock after {Elapsed}. Another node may be holding it.",
                        acquired.Elapsed);
                    throw;
                }

                await using (databaseLock)
                {
                    // The stopwatch started before the acquire call, so this measures only the
                    // wait. For example, a 7 s wait logs one warning.
                    if (acquired.Elapsed >= SlowAcquireThreshold)
                    {
                        logger?.LogWarning("Waited {Elapsed} to acquire the configuration file lock.", acquired.Elapsed);
                    }

                    Stopwatch held = Stopwatch.StartNew();
                    // The timer first fires after longHoldThreshold and then once every
                    // longHoldThreshold. With 60 s, a 150 s hold logs at 60 s and at 120 s.
                    Timer? watchdog = logger is null ? null : new Timer(_ =>
                        logger.LogWarning("The configuration file lock has been held for {Elapsed}; configuration changes on other nodes are blocked until it is released.",
                            held.Elapsed), null, longHoldThreshold, longHoldThreshold);
                    try
                    {
                        Ownership? previousOwnership = Current.Value;
                        // Each acquisition gets a fresh Ownership, so deactivating it later leaves
                        // the previous record untouched.
                        var ownership = new Ownership(files);
                        Current.Value = ownership;
                        try
                        {
                            if (!lockWhenDisabled)
                            {
                                // An empty, whitespace or "Database" value (compared
                                // case-insensitively) passes. Any other value throws while the
                                // lock is held, before the work runs.
                                string? persistence = database.GetTable<SystemSettings>().FirstOrDefault()?.ConfigurationPersistence;
                                if (!string.IsNullOrWhiteSpace(persistence) && !persistence.Equals("Database", StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new InvalidOperationException("Configuration is already stored in Repository mode. Restart this server before modifying configuration.");
                                }
                            }
                            return await work();
                        }
                        finally
                        {
                            // The record is deactivated before it is unlinked, so any flow still
                            // holding a reference stops treating the lock as held.
                            ownership.Active = false;
                            Current.Value = previousOwnership;
                        }
                    }
                    finally
                    {
                        if (watchdog is not null)
                        {
                            // The watchdog is disposed before the await using releases the lock,
                            // so no hold warning follows the release.
                            await watchdog.DisposeAsync();
                        }
                    }
                }
            }, cancellationToken);
        }

        public static Task RunAsync(IDatabase database, IConfigurationFileSync files, Func<Task> work,
            CancellationToken cancellationToken = default, bool lockWhenDisabled = false)
        {
            // No logger is passed here, so only the ConfigurationFileSync fallback can supply one.
            return RunAsync<bool>(database, files, async () => { await work(); return true; }, cancellationToken,
                lockWhenDisabled: lockWhenDisabled);
        }
        /// <summary>
        /// Links one lock acquisition to its file store. Active marks whether that acquisition is
        /// still in force.
        /// </summary>
        private sealed class Ownership
        {
            // Volatile is the freshness guard when async continuations resume on other threads.
            public volatile bool Active;

            public Ownership(IConfigurationFileSync files)
            {
                Files = files;
                Active = true;
            }

            public IConfigurationFileSync Files { get; }
        }
    }
}
