/*
 * Points the notebook configuration script at notebooks.ps1, passes the injected services to the
 * ConfigurationScript base, and lists the existing notebooks from the database table.
 */
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using System.Collections.Generic;
using System.Linq;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{
    public class NotebooksConfigurationScript : ConfigurationScript<Notebook>
    {
        public NotebooksConfigurationScript(IConfigurationService configuration, IDatabase database, ILogger<ConfigurationScript<Notebook>> logger, System.IServiceProvider services)
            : base(configuration, database, logger, services)
        {
        }

        public override string FileName => "notebooks.ps1";

        /// <summary>
        /// ToArray takes a snapshot of the table at the moment of the call.
        /// </summary>
        public override IEnumerable<Notebook> GetExistingItems() => Database.GetTable<Notebook>().ToArray();
    }
}
