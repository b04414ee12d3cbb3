/*
 * Binds Trigger records to "triggers.ps1". Reading and writing come from
 * ConfigurationScript<Trigger>, and this class only names the file and supplies the current rows.
 */
using System;
using UniversalAutomation;
using PowerShellUniversal;
using System.Collections.Generic;

namespace UniversalAutomation.Services
{
    public class TriggersConfigurationScript : ConfigurationScript<PowerShellUniversal.Trigger>
    {
        public TriggersConfigurationScript(IConfigurationService configurationService, IDatabase database, Microsoft.Extensions.Logging.ILogger<ConfigurationScript<Trigger>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "triggers.ps1";

        public override IEnumerable<Trigger> GetExistingItems()
        {
            // ToArray takes a snapshot of the table at the time of the call.
            return Database.Triggers.ToArray();
        }
    }
}
