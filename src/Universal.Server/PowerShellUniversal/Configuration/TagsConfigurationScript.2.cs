/*
 * Binds the Tag entity to the tags.ps1 configuration script, handing the base ConfigurationScript
 * its file name and the tags currently stored in the database.
 */
using System;
using System.Collections.Generic;
using Cronos;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{
    public class TagsConfigurationScript : ConfigurationScript<Tag>
    {
        public TagsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Tag>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "tags.ps1";

        public override IEnumerable<Tag> GetExistingItems()
        {
            // ToArray reads the tags into a new array at call time, so the result is a fixed
            // snapshot.
            return Database.Tags.ToArray();
        }
    }
}
