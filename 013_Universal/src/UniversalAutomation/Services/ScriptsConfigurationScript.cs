using System.Linq;
using PowerShellUniversal;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using UniversalAutomation.Services;

#nullable enable
namespace UniversalAutomation.Services
{
   public class ScriptsConfigurationScript : ConfigurationScript<Script>
   {
      public ScriptsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Script>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
      {
      }
      /// <summary>
      /// Accepts .universal/scripts.ps1, or a path matching a stored script either as given or
      /// joined to the script base folder. All comparisons ignore case.
      /// </summary>
      public override bool ShouldRead(string relativePath)
      {
         // With no settings row, the base folder is empty, and only exact path matches succeed.
         var scriptBaseFolder = Database.GetTable<Settings>().FirstOrDefault()?.ScriptBaseFolder ?? string.Empty;
         var scripts = Database.Scripts.Get().Select(m => m.FullPath);

         // return true for scripts.ps1 config file at .universal/scripts.ps1 and any script paths that exist in the database
         return Path.Combine(".universal", FileName).Equals(relativePath, StringComparison.OrdinalIgnoreCase) ||
                scripts.Any(m => relativePath != null && (m.Equals(relativePath, StringComparison.OrdinalIgnoreCase) ||
                                                           m.Equals(Path.Combine(scriptBaseFolder,relativePath), StringComparison.OrdinalIgnoreCase)));
      }
      public override string FileName => "scripts.ps1";

      public override IEnumerable<Script> GetExistingItems()
      {
         return Database.Scripts.ToArray();
      }
   }
}
