/*
 * Configuration script for secret vaults, bound to the file secretVaults.ps1. All of its behaviour
 * comes from the base class, except the list of existing items.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using UniversalAutomation.Services;
using System;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IConfigurationScript))]
    public class VaultsConfigurationScript : ConfigurationScript<Vault>
    {
        public VaultsConfigurationScript(IConfigurationService configurationService,
            IDatabase database,
            ILogger<ConfigurationScript<Vault>> logger,
            IServiceProvider serviceProvider)
            : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "secretVaults.ps1";

        /// <summary>
        /// Reads every stored Vault row into an array.
        /// </summary>
        public override IEnumerable<Vault> GetExistingItems()
        {
            return Database.GetTable<Vault>().ToArray();
        }
    }
}
