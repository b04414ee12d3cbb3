/*
 * Switches configuration storage from Database mode to Repository mode and lists which servers
 * still count as online. GetOnlineServers reads the Computer table for servers that are not
 * deleted, have a known status and sent a heartbeat within the cutoff. SwitchToRepositoryAsync
 * checks the policy mode and, unless forced, refuses while any server is online. Inside the file
 * sync's write section it then does the following: re-checks the stored settings, exports the
 * configuration, copies database-backed variable values into VariableValues, marks the settings as
 * Repository, deletes database-held configuration rows, removes the derived model file, and flips
 * the policy. It returns the export's backup directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IRepositoryModeSwitch), ServiceLifetime.Singleton)]
public class RepositoryModeSwitch : IRepositoryModeSwitch
{
    /// <summary>
    /// A server whose last heartbeat is older than this is treated as offline.
    /// </summary>
    private static readonly TimeSpan HeartbeatCutoff = TimeSpan.FromMinutes(15);
    private readonly IServiceProvider services;
    private readonly IConfigurationPersistencePolicy policy;

    public RepositoryModeSwitch(IServiceProvider services, IConfigurationPersistencePolicy policy)
    {
        this.services = services;
        this.policy = policy;
    }

    public IReadOnlyList<string> GetOnlineServers()
    {
        // Example: at 12:00 UTC the cutoff is 11:45, so a heartbeat at 11:44 drops the server from
        // the list.
        var cutoff = DateTime.UtcNow - HeartbeatCutoff;
        // Null names are dropped by OfType, and the case-insensitive sort keeps the error message
        // order stable.
        return services.GetRequiredService<IDatabase>().GetTable<Computer>().Get()
            .Where(computer => computer.Type == ComputerType.Server && !computer.Deleted && computer.Status != ComputerStatus.Unknown && computer.HeartBeat >= cutoff)
            .Select(computer => computer.Name)
            .OfType<string>()
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<string> SwitchToRepositoryAsync(string backupPath = null, bool force = false, CancellationToken cancellationToken = default)
    {
        if (!policy.IsDatabaseMode)
        {
            throw new InvalidOperationException("The configuration is already stored in the repository. Switching to Repository mode is available only in Database mode.");
        }

        // Force skips only the online-server check; the mode checks still apply.
        if (!force)
        {
            var online = GetOnlineServers();
            if (online.Count > 0)
            {
                throw new InvalidOperationException($"Shut down every PowerShell Universal server connected to this database before switching. Still online: {string.Join(", ", online)}. Use --force if these servers are already stopped.");
            }
        }

        var files = services.GetRequiredService<IConfigurationFileSync>();
        return await files.ExecuteWriteAsync(async () =>
        {
            var database = services.GetRequiredService<IDatabase>();
            var settingsTable = database.GetTable<SystemSettings>();
            var existingSettings = settingsTable.FirstOrDefault();
            // A missing settings row or a blank value counts as Database mode. Any other stored
            // value rejects the switch, even if the in-memory policy said Database.
            if (!string.IsNullOrWhiteSpace(existingSettings?.ConfigurationPersistence) && !existingSettings.ConfigurationPersistence.Equals("Database", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The configuration is already stored in the repository. Switching to Repository mode is available only in Database mode.");
            }

            // The export runs before any row is changed, so if it throws, nothing below runs.
            var backupDirectory = await files.ExportToRepositoryAsync(backupPath, cancellationToken).ConfigureAwait(false);
            var fileDatabase = services.GetRequiredService<IConfigurationFileDatabase>();
            var values = await database.VariableValues.GetAsync().ConfigureAwait(false);
            // The lookup is case-sensitive, so "Foo" and "foo" stay separate. A name with no rows
            // gives an empty sequence rather than an exception.
            var storedValues = values.ToLookup(value => value.Name, StringComparer.Ordinal);

            // Only variables flagged Database that have no vault are copied.
            foreach (var variable in (await database.Variables.GetAsync().ConfigureAwait(false)).Where(item => item.Database && string.IsNullOrEmpty(item.Vault)))
            {
                // Cancelling here leaves the inserts and updates already made for earlier
                // variables in place.
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(variable.Name))
                {
                    throw new InvalidOperationException("A database-backed variable has no name.");
                }

                // With no stored row a new one is inserted; when several rows share the name,
                // every one of them gets the value.
                var matching = storedValues[variable.Name].ToArray();
                if (matching.Length == 0)
                {
                    await database.VariableValues.InsertAsync(new VariableValue { Name = variable.Name, Value = variable.Value }).ConfigureAwait(false);
                }
                else
                {
                    foreach (var value in matching)
                    {
                        value.Value = variable.Value;
                        await database.VariableValues.UpdateAsync(value, nameof(VariableValue.Value)).ConfigureAwait(false);
                    }
                }
            }

            // A new settings row sets only the persistence mode, while an existing row also has
            // its three initialization flags reset to false.
            if (existingSettings == null)
            {
                await settingsTable.InsertAsync(new SystemSettings { ConfigurationPersistence = "Repository" }).ConfigureAwait(false);
            }
            else
            {
                existingSettings.ConfigurationPersistence = "Repository";
                existingSettings.DatabaseInitialized = false;
                existingSettings.TranslationsInitialized = false;
                existingSettings.RepositoryImportPending = false;
                // Only these four columns are written, so other settings on the row are left
                // alone.
                await settingsTable.UpdateAsync(existingSettings, nameof(SystemSettings.ConfigurationPersistence), nameof(SystemSettings.DatabaseInitialized), nameof(SystemSettings.TranslationsInitialized), nameof(SystemSettings.RepositoryImportPending)).ConfigureAwait(false);
            }

            // This predicate calls policy.IsDatabase, so it has to run before SetModeAsync changes
            // the policy below.
            await database.DeleteAllAsync(type => type == typeof(ConfigurationFile) || (fileDatabase.Contains(type) && policy.IsDatabase(type)), cancellationToken).ConfigureAwait(false);

            var derivedModel = Path.Combine(services.GetRequiredService<IConfigurationService>().RepositoryDirectory, ".universal/.database-files.json");
            if (File.Exists(derivedModel))
            {
                File.Delete(derivedModel);
            }

            await policy.SetModeAsync(false, true).ConfigureAwait(false);
            return backupDirectory;
        }, cancellationToken).ConfigureAwait(false);
    }
}
