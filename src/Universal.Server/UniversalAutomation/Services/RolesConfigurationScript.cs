/*
 * Keeps roles in step with the roles.ps1 configuration file. When the database holds no roles, it
 * seeds five general roles whose policies return $false. After every read, failed or not, it also
 * adds eight built-in, read-only roles, each granting one resource permission. It adds them only
 * under names not already taken. It then clears the public client's cached claims so membership is
 * worked out again against the current roles. A failed read inserts the defaults synchronously and
 * then runs the same after-read step. By then the table is not empty, so the defaults are not
 * inserted twice.
 */
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using System;
using UniversalAutomation;
using System.Threading.Tasks;
using PowerShellUniversal.Extensibility;

namespace UniversalAutomation.Services
{
   public class RolesConfigurationScript : ConfigurationScript<Role>
   {
      /// <summary>
      /// A composite format string whose only placeholder is {0}. The "$" in front of it stays
      /// literal, so formatting with "false" ends the script with "$false". The template has no
      /// other braces for string.Format to trip on.
      /// </summary>
      const string defaultPolicy = @"param(
[Security.ClaimsPrincipal]$User
)
        
<# 
  Policies should return $true or $false to determine whether the user has the particular 
  claim that require them for that role.
#>

${0}";
      public RolesConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<Role>> logger, IServiceProvider serviceProvider) : base(configurationService, database, gitService, logger, serviceProvider)
      {
      }

      protected override async Task OnReadFailed()
      {
         // Defaults are seeded only when the table is completely empty. Deleting a single default
         // role later does not bring it back.
         if (!GetExistingItems().Any())
         {
            foreach (var item in GetDefaultItems())
            {
               Database.Roles.Insert(item);
            }
         }

         // Passing false marks this as something other than the initial sync. The emptiness check
         // inside then finds the roles just inserted and skips them.
         await OnReadAfterAllAsync(false);
      }

      protected override async Task OnReadAfterAllAsync(bool initialSync)
      {
         var client = ServiceProvider.GetRequiredService<IPublicClient>();

         // This guard covers reads that succeed against an empty database.
         if (!GetExistingItems().Any())
         {
            foreach (var item in GetDefaultItems())
            {
               await Database.Roles.InsertAsync(item);
            }
         }

         // Each call is keyed on the role name, so running this after every read adds only the
         // missing built-ins and never changes ones that already exist.
         await CreateDefaultRole("API Editor", "Can create, edit and delete APIs.", "apis", "*");
         await CreateDefaultRole("API Reader", "Can view APIs.", "apis", "read");

         await CreateDefaultRole("App Editor", "Can create, edit and delete apps.", "apps", "*");
         await CreateDefaultRole("App Reader", "Can view apps.", "apps", "read");

         await CreateDefaultRole("Script Editor", "Can create, edit, delete and execute scripts.", "automation.scripts", "*");
         await CreateDefaultRole("Script Reader", "Can view scripts.", "automation.scripts", "read");

         await CreateDefaultRole("Portal Editor", "Can create and edit portal pages and widgets.", "portal", "*");
         await CreateDefaultRole("Portal Reader", "Can view portal pages and widgets.", "portal", "read");

         // Cached claims are cleared after roles may have been added, so users pick up the new
         // roles on their next check.
         await client.ClearCachedClaims();
      }

      public override string FileName => "roles.ps1";

      /// <summary>
      /// Each default role's policy formats the template with "false", so it returns $false until
      /// an administrator edits it.
      /// </summary>
      protected override IEnumerable<Role> GetDefaultItems()
      {
         yield return new Role
         {
            Name = "Administrator",
            Description = "Administrators can manage settings, create and edit any entity and view all the entities with PowerShell Universal.",
            Policy = string.Format(defaultPolicy, "false")
         };

         yield return new Role
         {
            Name = "Operator",
            Description = "Operators have access to manage and execute scripts, create other entities within PowerShell Universal but cannot manage PowerShell Universal itself.",
            Policy = string.Format(defaultPolicy, "false")
         };

         yield return new Role
         {
            Name = "Reader",
            Description = "Readers have read-only access to PowerShell Universal. They cannot make changes to any entity within the system.",
            Policy = string.Format(defaultPolicy, "false")
         };

         yield return new Role
         {
            Name = "Execute",
            Description = "Execute scripts within PowerShell Universal.", 
            Policy = string.Format(defaultPolicy, "false")
         };

         yield return new Role
         {
            Name = "User",
            Description = "Does not have access to the admin console but can be assigned resources like APIs, scripts, dashboards and pages.", 
            Policy = string.Format(defaultPolicy, "false")
         };
      }

      private async Task CreateDefaultRole(string name, string description, string resource, string access)
      {
         // An existing role with the same exact name, built-in or not, makes this a no-op.
         if (Database.GetTable<Role>().Exists(m => m.Name == name))
         {
            return;
         }

         var role = new Role
         {
            Name = name,
            Description = description,
            ReadOnly = true,
            BuiltIn = true
         };

         // The permission is stored as "resource/access". For example, ("apps", "read") becomes
         // "apps/read", and "*" grants every access level on that resource.
         role.Permissions.Add($"{resource}/{access}");
         await Database.InsertAsync(role);
      }

      protected override IEnumerable<Role> GetExistingItems()
      {
         // The array is built eagerly, so the callers' Any checks run against a snapshot.
         return Database.Roles.ToArray();
      }
   }
}
