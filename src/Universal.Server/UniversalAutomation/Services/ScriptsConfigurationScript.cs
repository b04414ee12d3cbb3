/*
 * Keeps scripts in step with the scripts.ps1 configuration file and with the script files
 * themselves. ShouldRead accepts that configuration file and any path matching a stored script.
 * When importing or comparing, a script that is not from a module has its text loaded from its
 * file. That way a change to the text alone counts as a difference and is copied onto the stored
 * row. After a script is added or updated, the parameters declared in its text replace its stored
 * parameter rows, along with its parameter sets.
 */
using System.Linq;
using PowerShellUniversal;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using UniversalAutomation.Services;

#nullable enable
namespace UniversalAutomation.Services
{
   public class ScriptsConfigurationScript : ConfigurationScript<Script>
   {
      public ScriptsConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<Script>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
      {
      }
      public override bool ShouldRead(string relativePath)
      {
         var scriptBaseFolder = Database.GetTable<Settings>().FirstOrDefault()?.ScriptBaseFolder ?? string.Empty;
         // A path matches a stored FullPath when the two are equal ignoring case, or when the
         // script base folder joined to the path is equal to it. When there are no settings, the
         // base folder is empty and Path.Combine leaves the path unchanged.
         var scripts = Database.Scripts.Get().Select(m => m.FullPath);

         // return true for scripts.ps1 config file at .universal/scripts.ps1 and any script paths that exist in the database
         return Path.Combine(".universal", FileName).Equals(relativePath, StringComparison.OrdinalIgnoreCase) ||
                scripts.Any(m => relativePath != null && (m.Equals(relativePath, StringComparison.OrdinalIgnoreCase) ||
                                                           m.Equals(Path.Combine(scriptBaseFolder,relativePath), StringComparison.OrdinalIgnoreCase)));
      }
      public override string FileName => "scripts.ps1";

      /// <summary>
      /// A script's text is its file in the script folder: read with the item, so that a job runs
      /// what the file holds and an edit of the file updates the stored script.
      /// </summary>
      protected override Task PrepareRepositoryImportAsync(SyncContext context, Script item, CancellationToken cancellationToken) => ReadContentAsync(item, cancellationToken);
      /// <summary>
      /// Comparison loads the file text the same way import does, so both sides of the equality
      /// below see the file's content.
      /// </summary>
      protected override Task PrepareRepositoryComparisonAsync(SyncContext context, Script item, CancellationToken cancellationToken) => ReadContentAsync(item, cancellationToken);
      /// <summary>
      /// The text counts only when it was read. A null incoming Content never makes two scripts
      /// differ.
      /// </summary>
      protected override bool RepositoryContentEquals(Script item, Script existingItem) => base.RepositoryContentEquals(item, existingItem) && (item.Content == null || item.Content == existingItem.Content);

      protected override Task<bool> OnReadBeforeUpdateAsync(Script item, Script existingItem)
      {
         // The stored text is replaced only by text that was actually read, so a script whose file
         // could not be read keeps its content.
         existingItem.Content = item.Content ?? existingItem.Content;
         return Task.FromResult(true);
      }

      protected override Task OnReadAfterAddAsync(Script item) => StoreParametersAsync(item);
      protected override Task OnReadAfterUpdateAsync(Script item) => StoreParametersAsync(item);

      /// <summary>
      /// The parameters the script's text declares, stored with it as the script service stores
      /// them, so that jobs, forms and AI tools see them.
      /// </summary>
      private async Task StoreParametersAsync(Script item)
      {
         // Module scripts, scripts without text and files that do not end in .ps1 keep their
         // stored parameters untouched.
         if (!string.IsNullOrEmpty(item.Module) || item.Content == null || item.FullPath?.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) != true)
            return;

         var parsed = ServiceProvider.GetRequiredService<PowerShellUniversal.Automation.ScriptParameterParser>().GetParameters(item);
         var parameters = Database.GetTable<ScriptParameter>();
         // Every stored parameter of the script is deleted before the parsed ones are added, so
         // renamed or removed parameters leave no rows behind.
         foreach (var parameter in parameters.Where(m => m.ScriptId == item.Id).ToList())
            await parameters.DeleteAsync(parameter);
         foreach (var parameter in parsed.Parameters)
         {
            // Resetting Id to 0 makes each parsed parameter a new row tied to this script's id.
            parameter.Id = 0;
            parameter.ScriptId = item.Id;
            await parameters.InsertAsync(parameter);
         }

         item.ParameterSets = parsed.ParameterSets;
         item.DefaultParameterSet = parsed.DefaultParameterSet;
         // Only the two parameter-set columns are written back, leaving the rest of the row as it
         // was saved.
         await Database.GetTable<Script>().UpdateAsync(item, nameof(Script.ParameterSets), nameof(Script.DefaultParameterSet));
      }

      private async Task ReadContentAsync(Script item, CancellationToken cancellationToken)
      {
         // Module scripts have no file path here, so their text is never read from disk.
         var path = string.IsNullOrEmpty(item.Module) ? ServiceProvider.GetRequiredService<IPathService>().GetScriptPath(item) : null;
         // Text already present on the item is kept, and a file that does not exist leaves Content
         // null.
         if (item.Content == null && path != null && File.Exists(path))
         {
            item.Content = await File.ReadAllTextAsync(path, cancellationToken);
         }
      }

      public override IEnumerable<Script> GetExistingItems()
      {
         return Database.Scripts.ToArray();
      }
   }
}
