/*
 * Binds the tag table to the tags.ps1 configuration script through the generic ConfigurationScript
 * base class. It supplies only the file name and the current tag rows, read into an array.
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
    public class TagsConfigurationScript : ConfigurationScript<Tag>
    {
        public TagsConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<Tag>> logger, IServiceProvider serviceProvider) : base(configurationService, database, gitService, logger, serviceProvider)
        {
        }

        public override string FileName => "tags.ps1";

        protected override IEnumerable<Tag> GetExistingItems()
        {
            return Database.Tags.ToArray();
        }
    }
}
