/*
 * Picks the execution environment a run should use from the database. An explicit name is matched
 * case-insensitively against each environment's Name, then its Version. With no name, the
 * settings' DefaultEnvironment is matched the same way. With neither, the environment named
 * Integrated is used, or else the first stored environment.
 */
using System;
using System.Linq;


namespace UniversalAutomation.Common.Extensions
{
    public static class DatabaseExtensions
    {
        public static PowerShellUniversal.ExecutionEnvironment GetExecutionEnvironment(this PowerShellUniversal.IDatabase database, string environmentName)
        {
            PowerShellUniversal.ExecutionEnvironment environment = null;
            // First throws if the Settings set is empty, even when environmentName is given.
            var settings = database.Settings.First();
            if (!string.IsNullOrEmpty(environmentName))
            {
                environment = database.ExecutionEnvironments.Where(m => m.Name.Equals(environmentName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (environment == null)
                {
                    environment = database.ExecutionEnvironments.Where(m => m.Version.Equals(environmentName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                }
            }
            else if (!string.IsNullOrEmpty(settings.DefaultEnvironment))
            {
                environment = database.ExecutionEnvironments.Where(m => m.Name.Equals(settings.DefaultEnvironment, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (environment == null)
                {
                    environment = database.ExecutionEnvironments.Where(m => m.Version.Equals(settings.DefaultEnvironment, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                }
            }
            else
            {
                environment = database.ExecutionEnvironments.Where(m => m.Name.Equals("Integrated", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (environment == null)
                {
                    environment = database.ExecutionEnvironments.FirstOrDefault();
                }
            }

            if (environment == null)
            {
                throw new Exception("No Execution Environment found");
            }

            // Modules is made non-null on the returned entity so callers can enumerate it or add
            // to it without a null check.
            if (environment.Modules == null)
            {
                environment.Modules = new System.Collections.Generic.List<string>();
            }

            return environment;
        }
    }
}
