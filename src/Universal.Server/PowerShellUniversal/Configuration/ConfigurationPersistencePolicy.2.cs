/*
 * Decides whether a configuration type's metadata is persisted to the database, based on the
 * scalar value of Data:Persistence. The mode is all-or-nothing: when the value is "Database",
 * every type goes to the database except a fixed exclusion set, and when it is anything else, no
 * type does. Child keys under the same section are reported once at construction and otherwise
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IConfigurationPersistencePolicy), ServiceLifetime.Singleton, false)]
    public class ConfigurationPersistencePolicy : IConfigurationPersistencePolicy
    {
        /// <summary>
        /// These types stay out of the database even in Database mode.
        /// </summary>
        private static readonly HashSet<Type> NonDatabaseTypes = new()
        {
            typeof(TestFile),
            typeof(PSUBreakpoint),
            typeof(DashboardComponent),
            typeof(DashboardFramework),
            typeof(ConfigError),
        };

        private readonly bool _database;

        public ConfigurationPersistencePolicy(IConfiguration configuration, ILogger<ConfigurationPersistencePolicy> logger)
        {
            var section = configuration.GetSection("Data:Persistence");
            // Only the section's own value counts, compared case-insensitively; a missing value or
            // "Repository" leaves _database false.
            _database = section.Value?.Equals("Database", StringComparison.OrdinalIgnoreCase) == true;
            // Child paths are sorted ordinally so the warning lists them in a stable order; they
            // never influence IsDatabase.
            LegacyKeys = Array.AsReadOnly(section.GetChildren().Select(child => child.Path).OrderBy(path => path, StringComparer.Ordinal).ToArray());
            if (LegacyKeys.Count > 0)
                logger.LogWarning("Detected legacy persistence keys: {LegacyKeys}. Per-type persistence was removed; these keys are ignored. Set Data:Persistence=Database for all-or-nothing configuration metadata persistence, or remove the legacy keys. The scalar setting currently selects {PersistenceMode} mode.",
                    string.Join(", ", LegacyKeys),
                    _database ? "Database" : "Repository");
        }
        public IReadOnlyList<string> LegacyKeys { get; }

        public bool IsDatabase<T>() => IsDatabase(typeof(T));

        /// <summary>
        /// A null type returns false rather than throwing.
        /// </summary>
        public bool IsDatabase(Type type) => _database && type is not null && !NonDatabaseTypes.Contains(type);
    }
}
