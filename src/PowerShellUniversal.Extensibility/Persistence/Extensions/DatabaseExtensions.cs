/*
 * Chooses which execution environment a run uses from an explicit name, the configured default or
 * a built-in fallback.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions
{
    public static class DatabaseExtensions
    {
        /// <summary>
        /// Lookup order: the given name, matched on Name and then on Version. With no name given,
        /// Settings.DefaultEnvironment is matched the same way. If that is also empty, the
        /// environment named "Integrated" is used, else the first row. Requires at least one
        /// Settings row, since First throws otherwise.
        /// </summary>
        public static ExecutionEnvironment GetExecutionEnvironment(this IDatabase database, string environmentName, bool throwIfNotFound = true)
        {
            var settings = database.GetTable<Settings>().First();

            ExecutionEnvironment environment = null;

            if (!string.IsNullOrEmpty(environmentName))
            {
                // Get the one requested
                environment = database.GetTable<ExecutionEnvironment>().Where(m => m.Name == environmentName).FirstOrDefault();

                if (environment == null)
                {
                    // Try by Version
                    environment = database.GetTable<ExecutionEnvironment>().Where(m => m.Version == environmentName).FirstOrDefault();
                }
            }
            else if (!string.IsNullOrEmpty(settings.DefaultEnvironment))
            {
                // Get the configured default
                environment = database.GetTable<ExecutionEnvironment>().Where(m => m.Name == settings.DefaultEnvironment).FirstOrDefault();

                if (environment == null)
                {
                    // Try by Version
                    environment = database.GetTable<ExecutionEnvironment>().Where(m => m.Version == settings.DefaultEnvironment).FirstOrDefault();
                }
            }
            else
            {
                environment ??= database.GetTable<ExecutionEnvironment>().Where(m => m.Name == "Integrated").FirstOrDefault();

                // Pick the first
                environment ??= database.GetTable<ExecutionEnvironment>().FirstOrDefault();
            }

            // With throwIfNotFound false, a miss retries with "Integrated" using the default
            // throwIfNotFound of true, so that call throws if Integrated is also missing.
            if (environment == null && throwIfNotFound)
            {
                throw new Exception("No Execution Environment found");
            }
            else if (environment == null)
            {
                return database.GetExecutionEnvironment("Integrated");
            }

            // Modules is never null on the returned environment.
            environment.Modules ??= new List<string>();

            return environment;
        }
    }
}
