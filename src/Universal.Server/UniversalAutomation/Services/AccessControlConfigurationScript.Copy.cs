/*
 * Ties the generic configuration-script sync to access control records, which are written to and
 * read from accessControls.ps1 under the .universal folder. The current records come from the
 * database's AccessControls collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace UniversalAutomation.Services;

public class AccessControlConfigurationScript : ConfigurationScript<AccessControl>
{
    public AccessControlConfigurationScript(IConfigurationService configurationService, IDatabase database,
        IGitService gitService, ILogger<ConfigurationScript<AccessControl>> logger, IServiceProvider serviceProvider)
        : base(configurationService, database, gitService, logger, serviceProvider)
    {
    }
    
    public override string FileName => "accessControls.ps1";

    protected override IEnumerable<AccessControl> GetExistingItems()
    {
        // Materialized into an array, so callers get a snapshot they can enumerate many times.
        return ((IUaQueryable<AccessControl>)Database.AccessControls).ToArray();
    }
}
