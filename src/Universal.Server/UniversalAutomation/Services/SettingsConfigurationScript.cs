/*
 * Maps the single Settings record onto the settings.ps1 configuration script through the generic
 * ConfigurationScript base class. The hooks here keep one settings row in the table. If reading
 * the file fails and the table is empty, a default row with log level Information is inserted.
 * After all items are read, the table is checked again, and a default is inserted if it is still
 * empty. The delete hook answers false for every row. Existing items are read straight from the
 * settings table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace UniversalAutomation.Services
{
    public class SettingsConfigurationScript : ConfigurationScript<Settings>
    {
        public SettingsConfigurationScript(IServiceProvider serviceProvider, IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<Settings>> logger) : base(configurationService, database, gitService, logger, serviceProvider)
        {
        }

        public override string FileName => "settings.ps1";

        protected override async Task OnReadFailed()
        {
            await Task.CompletedTask;

            // The default row is inserted only when no settings row exists at all. A table that
            // already has a row is left as it is after a failed read.
            if (!GetExistingItems().Any())
            {
                // Insert the default settings and sync it....Let OnReadAfterAll handle the rest
                var settings = GetDefaultItems().First();
                await Database.Settings.InsertAsync(settings);
            }
        }

        /// <summary>
        /// Answers false for any row passed to the delete hook, whatever its contents; the base
        /// class decides what that result means.
        /// </summary>
        protected override async Task<bool> OnReadBeforeDeleteAsync(Settings settings)
        {
            await Task.CompletedTask;

            return false;
        }


        protected override async Task OnReadAfterAllAsync(bool initialSync)
        {
            await Task.CompletedTask;

            // Reading the file may still leave the table empty. In that case this falls back to
            // the same single default item that OnReadFailed uses.
            var settings = GetExistingItems().FirstOrDefault();

            if (settings == null)
            {
                Logger.LogDebug("No settings found. Creating default settings.");

                settings = GetDefaultItems().First();
                Database.Insert(settings);
            }
        }

        /// <summary>
        /// Yields exactly one item, so the First calls in the hooks above always find a row. Every
        /// other property keeps the Settings constructor's default.
        /// </summary>
        protected override IEnumerable<Settings> GetDefaultItems()
        {
            return new List<Settings>()
            {
                new Settings()
                {
                    LogLevel = "Information"
                }
            };
        }

        protected override IEnumerable<Settings> GetExistingItems()
        {
            return Database.Settings.ToArray();
        }
    }
}
