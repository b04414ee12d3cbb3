using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
	/// <summary>
	/// Coordinates a compound mutation of the database and the managed file store under one database lock.
	/// </summary>
	internal static class ConfigurationFileMutation
	{
		private sealed class Ownership
		{
			public volatile bool Active;

			public Ownership(IConfigurationFileSync files)
			{
				Files = files;
				Active = true;
			}

			public IConfigurationFileSync Files { get; }
		}

		private static readonly AsyncLocal<Ownership> Current = new AsyncLocal<Ownership>();

		/// <summary>
		/// Acquire-latency budget. This limit is advisory (it logs) rather than a hard cutoff.
		/// </summary>
		internal static readonly TimeSpan SlowAcquireThreshold = TimeSpan.FromSeconds(5);

		/// <summary>Long-hold budget. Any holder of this lock blocks all configuration changes cluster-wide.</summary>
		internal static readonly TimeSpan LongHoldThreshold = TimeSpan.FromSeconds(60);

		public static Task<T> RunAsync<T>(IDatabase database, IConfigurationFileSync files,
			Func<Task<T>> work, CancellationToken cancellationToken = default, ILogger logger = null) =>
			RunAsync(database, files, work, logger, LongHoldThreshold, cancellationToken);

		/// <param name="longHoldThreshold">Delay between watchdog reports while the lock is held.</param>
		internal static Task<T> RunAsync<T>(IDatabase database, IConfigurationFileSync files,
			Func<Task<T>> work, ILogger logger, TimeSpan longHoldThreshold, CancellationToken cancellationToken) =>
			ManagementModelMutation.RunWithConfigurationAsync(async () =>
			{
				// When files is null or not enabled, work runs without the lock.
				if (files?.Enabled != true)
				{
					return await work();
				}

				var ownership = Current.Value;
				// Nested calls on the same async flow reuse the held lock rather than acquiring it
				// again, which would wait on the lock this flow already holds.
				if (ownership != null && ownership.Active)
				{
					// A nested call must use the same file store object, since the held lock only
					// covers that store.
					if (!ReferenceEquals(ownership.Files, files))
					{
						throw new InvalidOperationException("A managed-file mutation cannot switch file stores.");
					}

					return await work();
				}

				// An explicit logger wins over the file store's own.
				logger ??= (files as ConfigurationFileSync)?.Logger;

				// A slow acquisition is not an error, but it is logged.
				var acquire = Stopwatch.StartNew();
				IAsyncDisposable acquired;
				try
				{
					acquired = await database.AcquireConfigurationFileLockAsync(cancellationToken);
				}
				catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
				{
					logger?.LogWarning(ex, "Failed to acquire the configuration file lock after {Elapsed}. Another node may be holding it.", acquire.Elapsed);
					throw;
				}

				await using IAsyncDisposable databaseLock = acquired;

				if (acquire.Elapsed >= SlowAcquireThreshold)
				{
					logger?.LogWarning("Waited {Elapsed} to acquire the configuration file lock.", acquire.Elapsed);
				}

				// The watchdog reports periodically for as long as the lock is held.
				var held = Stopwatch.StartNew();
				// With no logger there is no watchdog. With the default 60 seconds, a warning is
				// logged at 60, 120, 180 seconds and so on until disposal.
				await using var watchdog = logger is null
					? null
					: new Timer(_ => logger.LogWarning("The configuration file lock has been held for {Elapsed}; configuration changes on other nodes are blocked until it is released.", held.Elapsed), null, longHoldThreshold, longHoldThreshold);

				var previous = Current.Value;
				var owned = new Ownership(files);
				Current.Value = owned;

				try
				{
					return await work();
				}
				finally
				{
					// Clearing Active before restoring Current matters because AsyncLocal flows
					// into work started inside, such as fire-and-forget tasks; those copies still
					// see this Ownership, and the flag stops them from treating the released lock
					// as held.
					owned.Active = false;
					Current.Value = previous;
				}
			}, cancellationToken);

		public static Task RunAsync(IDatabase database, IConfigurationFileSync files,
			Func<Task> work, CancellationToken cancellationToken = default) =>
			RunAsync(database, files, async () =>
			{
				await work();
				return true;
			}, cancellationToken);
	}
}
