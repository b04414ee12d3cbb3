/*
 * Binds the Terminal model to the terminals.ps1 configuration script. The existing items are read
 * from the terminal table, and the script is tied to the Terminal feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using UniversalAutomation.Core.Logging;
using UniversalAutomation.Services.Formatters;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{
    
    public class TerminalsConfigurationScript : ConfigurationScript<Terminal>
    {
        public TerminalsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Terminal>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
            
        }

        /// <summary>
        /// The tags script leaves this nullable property unset, while this override names
        /// Features.Terminal.
        /// </summary>
        protected override Features? Feature => Features.Terminal;

        public override string FileName => "terminals.ps1";

        public override IEnumerable<Terminal> GetExistingItems()
        {
            return Database.GetTable<Terminal>().ToArray();
        }
    }

}
