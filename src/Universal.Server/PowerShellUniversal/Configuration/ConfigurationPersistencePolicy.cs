/*
 * Decides whether configuration metadata is persisted in the database or in the repository,
 * combining the appsettings Data:Persistence value with a SystemSettings row shared through the
 * database. The first read of IsDatabaseMode resolves the mode under a lock and caches it, while a
 * failed database read is not cached and is retried on the next read. SetModeAsync writes a new
 * mode to the row, resets initialization flags when the mode changes, and can replace the cached
 * value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IConfigurationPersistencePolicy), ServiceLifetime.Singleton, false)]
    public class ConfigurationPersistencePolicy : IConfigurationPersistencePolicy
    {
        /// <summary>
        /// IsDatabase returns false for these types even in database mode.
        /// </summary>
        private static readonly HashSet<Type> NonDatabaseTypes = new()
        {
            typeof(PowerShellUniversal.Models.Testing.TestFile),
            typeof(PSUBreakpoint),
            typeof(DashboardComponent),
            typeof(DashboardFramework),
            typeof(ConfigError),
            typeof(SystemSettings)
        };

        private readonly bool _appSettingsDatabase;
        private readonly bool _appSettingsExplicit;
        private readonly IServiceProvider? _services;
        private readonly ILogger _logger;
        private readonly object _sync = new();
        /// <summary>
        /// Cached resolved mode; null means not yet resolved or the last database read failed.
        /// </summary>
        private bool? _database;
        /// <summary>
        /// Set on the first resolve failure and never cleared, so only one warning is logged per
        /// instance.
        /// </summary>
        private bool _resolveFailureLogged;

        public ConfigurationPersistencePolicy(IConfiguration configuration, ILogger<ConfigurationPersistencePolicy> logger, IServiceProvider? services = null)
        {
            _services = services;
            _logger = logger;

            var persistenceSection = configuration.GetSection("Data:Persistence");
            // Explicit only when the scalar is non-blank; any value other than Database
            // (case-insensitive), such as Repository or a typo, selects repository mode.
            _appSettingsExplicit = !string.IsNullOrWhiteSpace(persistenceSection.Value);
            _appSettingsDatabase = persistenceSection.Value?.Equals("Database", StringComparison.OrdinalIgnoreCase) ?? false;
            // Child keys such as Data:Persistence:Scripts are the old per-type form; their full
            // paths are collected and sorted ordinally.
            LegacyKeys = Array.AsReadOnly(persistenceSection.GetChildren().Select(child => child.Path).OrderBy(path => path, StringComparer.Ordinal).ToArray());
            if (LegacyKeys.Count != 0)
            {
                logger.LogWarning("Detected legacy persistence keys: {LegacyKeys}. Per-type persistence was removed; these keys are ignored. Set Data:Persistence=Database for all-or-nothing configuration metadata persistence, or remove the legacy keys. The scalar setting currently selects {PersistenceMode} mode.", string.Join(", ", LegacyKeys), _appSettingsDatabase ? "Database" : "Repository");
            }
        }

        public IReadOnlyList<string> LegacyKeys { get; }
        public bool IsDatabase<T>() => IsDatabase(typeof(T));

        public bool IsDatabase(Type? type)
            => type != null && !NonDatabaseTypes.Contains(type) && IsDatabaseMode;

        public bool IsDatabaseMode
        {
            get
            {
                lock (_sync)
                {
                    if (_database.HasValue)
                    {
                        return _database.Value;
                    }

                    // Resolution runs inside the lock, so concurrent first readers wait on one
                    // database read instead of each doing it.
                    var resolved = ResolveDatabaseMode();
                    _database = resolved;
                    // A null result is stored, leaving HasValue false so the next call retries,
                    // while this call falls back to appsettings.
                    return resolved ?? _appSettingsDatabase;
                }
            }
        }

        public Task SetModeAsync(bool database, bool applyNow = true)
        {
            var store = GetDatabase() ?? throw new InvalidOperationException("The database is not available.");
            var fileSync = _services?.GetService<IConfigurationFileSync>() ?? throw new InvalidOperationException("The configuration file service is not available.");
            return ConfigurationFileMutation.RunAsync(store, fileSync, () => SetModeCoreAsync(store, database, applyNow), default, true);
        }

        private async Task SetModeCoreAsync(IDatabase store, bool database, bool applyNow)
        {
            var settings = store.GetTable<SystemSettings>();
            var row = settings.FirstOrDefault();
            var mode = ToMode(database);
            // With no row yet, an import is flagged only when switching to database mode while
            // appsettings did not already select it.
            if (row == null)
            {
                await settings.InsertAsync(new SystemSettings
                {
                    ConfigurationPersistence = mode,
                    RepositoryImportPending = database && !_appSettingsDatabase
                });
            }
            else
            {
                // Case-insensitive: stored database with new mode Database is not a change, though
                // the row is still rewritten with the canonical casing.
                var changed = !mode.Equals(row.ConfigurationPersistence, StringComparison.OrdinalIgnoreCase);
                // A blank stored mode counts as whatever appsettings selected, the same fallback
                // ResolveDatabaseMode uses.
                var previousDatabase = string.IsNullOrWhiteSpace(row.ConfigurationPersistence)
                    ? _appSettingsDatabase
                    : row.ConfigurationPersistence.Equals("Database", StringComparison.OrdinalIgnoreCase);
                row.ConfigurationPersistence = mode;
                // Only a real change resets DatabaseInitialized and recomputes the import flag;
                // Repository to Database sets RepositoryImportPending true, Database to Repository
                // sets it false.
                if (changed)
                {
                    row.DatabaseInitialized = false;
                    row.RepositoryImportPending = database && !previousDatabase;
                }
                await settings.UpdateAsync(row, nameof(SystemSettings.ConfigurationPersistence), nameof(SystemSettings.DatabaseInitialized), nameof(SystemSettings.RepositoryImportPending));
            }
            // With applyNow false the mode is only stored; this instance sees it only if its cache
            // is still unresolved.
            if (!applyNow) return;
            lock (_sync) _database = database;
        }

        private bool? ResolveDatabaseMode()
        {
            // Without a service provider there is nothing to read, so appsettings is returned and
            // cached for good.
            if (_services == null)
            {
                return _appSettingsDatabase;
            }

            try
            {
                var database = GetDatabase();
                // A missing IDatabase also gives a non-null result, so it is cached and never
                // retried.
                if (database == null)
                {
                    return _appSettingsDatabase;
                }

                var settingsTable = database.GetTable<SystemSettings>();
                var settings = settingsTable.FirstOrDefault();
                var provider = settings?.ConfigurationPersistence;
                // A stored mode is shared by all nodes and overrides appsettings; a conflict is
                // warned about only when appsettings set a value explicitly.
                if (!string.IsNullOrWhiteSpace(provider))
                {
                    var dbSetting = provider.Equals("Database", StringComparison.OrdinalIgnoreCase);
                    if (_appSettingsExplicit && dbSetting != _appSettingsDatabase)
                    {
                        _logger.LogWarning("Data:Persistence in appsettings selects {AppSettingsMode} mode, but the database selects {DatabaseMode} mode. The database setting is shared by every node and wins.", ToMode(_appSettingsDatabase), ToMode(dbSetting));
                    }

                    return dbSetting;
                }

                // With no stored mode, an explicit appsettings value seeds the row, inserting it
                // if absent, so later resolves read it; a non-explicit setting writes nothing and
                // yields repository mode.
                if (_appSettingsExplicit)
                {
                    if (settings == null)
                    {
                        settingsTable.Insert(new SystemSettings { ConfigurationPersistence = ToMode(_appSettingsDatabase) });
                    }
                    else
                    {
                        settings.ConfigurationPersistence = ToMode(_appSettingsDatabase);
                        settingsTable.Update(settings, nameof(SystemSettings.ConfigurationPersistence));
                    }
                }

                return _appSettingsDatabase;
            }
            catch (Exception ex)
            {
                if (!_resolveFailureLogged)
                {
                    _resolveFailureLogged = true;
                    _logger.LogWarning(ex, "Failed to read the configuration persistence mode from the database; using appsettings Data:Persistence until it can be read.");
                }

                return null;
            }
        }

        private IDatabase? GetDatabase()
        {
            return _services?.GetService(typeof(IDatabase)) as IDatabase;
        }

        private static string ToMode(bool database) => database ? "Database" : "Repository";
    }
}
