/*
 * Binds the Terminal entity to the terminals.ps1 configuration script, handing the base
 * ConfigurationScript its file name, the Terminals feature value and the terminals stored in the
 * database.
 */
using System;
using System.Collections.Generic;
using Cronos;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{
    public class TerminalsConfigurationScript : ConfigurationScript<Terminal>
    {
        public TerminalsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Terminal>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
        }

        protected override Features? Feature => Features.Terminals;

        public override string FileName => "terminals.ps1";

        public override IEnumerable<Terminal> GetExistingItems()
        {
            // Terminals come through the generic GetTable lookup and are copied into an array when
            // called.
            return Database.GetTable<Terminal>().ToArray();
        }
    }
}
