/*
 * Binds terminal definitions to the terminals.ps1 configuration script through the
 * ConfigurationScript base class, returning the current rows of the terminal table. It also ties
 * the script to the Raspberry feature through the Feature override, whose effect the base class
 * decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation;

namespace UniversalAutomation.Services
{
    public class TerminalsConfigurationScript : ConfigurationScript<Terminal>
    {
        public TerminalsConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<Terminal>> logger, IServiceProvider serviceProvider) : base(configurationService, database, gitService, logger, serviceProvider)
        {
        }

        protected override Features? Feature => Features.Raspberry;
        public override string FileName => "terminals.ps1";

        protected override IEnumerable<Terminal> GetExistingItems()
        {
            return Database.Terminals.ToArray();
        }

    }
}
