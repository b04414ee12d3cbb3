/*
 * Keeps a single settings record for settings.ps1 in the database. Both database-initialization
 * paths and the after-read hook take the same Hangfire distributed lock
 * ("psu:configuration:Settings", 30-second timeout), so concurrent servers don't seed defaults
 * twice. The non-import paths then insert a default record when none exists and default creation
 * is enabled. A failed read falls back to that seeding path with a fresh sync context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation;
using UniversalAutomation.Services;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Configuration
{
    public class SettingsConfigurationScript : ConfigurationScript<Settings>
    {
        public SettingsConfigurationScript(IServiceProvider serviceProvider, IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Settings>> logger) : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "settings.ps1";

        protected override async Task<ConfigurationResult?> InitializeDatabaseAsync(SyncContext syncContext, CancellationToken cancellationToken)
        {
            using var connection = ServiceProvider.GetRequiredService<JobStorage>().GetConnection();
            // Because `using var` releases the lock only at method exit, the repository import
            // awaited below runs while the lock is held.
            using var initializationLock = connection.AcquireDistributedLock(
                "psu:configuration:Settings",
                TimeSpan.FromSeconds(30));

            return await ImportRepositoryOnInitializationAsync(syncContext, cancellationToken);
        }

        protected override Task OnReadFailed()
        {
            return OnReadAfterAllAsync(new SyncContext());
        }

        protected override Task InitializeDatabaseAsync(CancellationToken cancellationToken)
        {
            using var connection = ServiceProvider.GetRequiredService<JobStorage>().GetConnection();
            using var initializationLock = connection.AcquireDistributedLock(
                "psu:configuration:Settings",
                TimeSpan.FromSeconds(30));

            EnsureDefaultSettings();
            return Task.CompletedTask;
        }

        protected override async Task<bool> OnReadBeforeDeleteAsync(Settings settings)
        {
            await Task.CompletedTask;
            // Returns false for every settings object passed in.
            return false;
        }

        protected override Task OnReadAfterAllAsync(SyncContext syncContext)
        {
            // The lock is taken only when settings are persisted to the database; otherwise the
            // connection is null, `?.` skips acquiring the lock, and `using` on null does nothing.
            using var lockConnection = ServiceProvider.GetRequiredService<PowerShellUniversal.Interfaces.IConfigurationPersistencePolicy>().IsDatabase<Settings>()
                ? ServiceProvider.GetRequiredService<JobStorage>().GetConnection()
                : null;
            using var distributedLock = lockConnection?.AcquireDistributedLock(
                "psu:configuration:Settings",
                TimeSpan.FromSeconds(30));

            EnsureDefaultSettings();
            return Task.CompletedTask;
        }

        private void EnsureDefaultSettings()
        {
            // Only the presence of a record matters: one or more existing rows skip seeding
            // entirely.
            var existing = GetExistingItems().FirstOrDefault();

            if (existing == null && ShouldCreateDefaultItems)
            {
                Logger.LogDebug("No settings found. Creating default settings.");
                // GetDefaultItems yields exactly one record, matching the count of 1 logged below.
                var settings = GetDefaultItems().First();

                Database.Insert(settings);
                LogDefaultItemsSeeded(1);
            }
        }

        protected override IEnumerable<Settings> GetDefaultItems()
        {
            return new Settings[]
            {
                new Settings()
                {
                    LogLevel = "Information"
                }
            };
        }

        /// <summary>
        /// Reads the whole Settings table into an array on every call.
        /// </summary>
        public override IEnumerable<Settings> GetExistingItems() => this.Database.Settings.ToArray();
    }
}
