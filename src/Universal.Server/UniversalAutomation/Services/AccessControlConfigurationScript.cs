/*
 * Adapts the generic configuration-script base to access control records by naming the script file
 * it works with and supplying the access controls currently in the database as the existing items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    public class AccessControlConfigurationScript : ConfigurationScript<AccessControl>
    {
        public AccessControlConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<AccessControl>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "accessControls.ps1";

        public override IEnumerable<AccessControl> GetExistingItems()
        {
            // ToArray copies the records into an array when called, so the caller gets a fixed
            // snapshot instead of a deferred enumeration.
            return Database.AccessControls.ToArray();
        }
    }
}
