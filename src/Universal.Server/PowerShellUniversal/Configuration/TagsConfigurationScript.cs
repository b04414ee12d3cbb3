/*
 * Binds the Tag model to the tags.ps1 configuration script, supplying the tags currently in the
 * database as the existing items, while the rest of the behaviour comes from
 * ConfigurationScript<Tag>.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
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
            return Database.Tags.ToArray();
        }
    }

}
