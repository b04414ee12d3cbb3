/*
 * Keeps role configuration backed by "roles.ps1" and reconciles default roles into the database
 * after items are read; a failed read runs the same reconciliation as a non-initial sync.
 * Reconciliation seeds the five default roles when ShouldCreateDefaultItems is set. For
 * database-backed configuration it also makes sure the built-in defaults exist. It then adds nine
 * fixed editor, reader and agent roles that are not already stored by exact name, and fills in
 * permissions and the built-in flag for names listed in Role.BuiltInRoles. Cached claims on the
 * public client are cleared afterwards, unless the sync context is no longer current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Authentication;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{

    public class RolesConfigurationScript : ConfigurationScript<Role>
    {      
        /// <summary>
        /// Never set in the constructor; CreateDefaultRole resolves it the first time it needs to
        /// log a warning.
        /// </summary>
        ILogger<ConfigurationScript<Role>> logger;

        public RolesConfigurationScript(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }
        
        /// <summary>
        /// The template has no braces apart from {0}, so string.Format only fills in the final
        /// line: passing "false" ends the script with "$false".
        /// </summary>
        public const string DefaultPolicy = @"param(
[Security.ClaimsPrincipal]$User
)
        
<# 
  Policies should return $true or $false to determine whether the user has the particular 
  claim that require them for that role.
#>

${0}";

        /// <summary>
        /// A failed read still reconciles default roles and clears cached claims, marked as not the
        /// initial sync.
        /// </summary>
        protected override async Task OnReadFailed()
        {
            await this.OnReadAfterAllAsync(new SyncContext { InitialSync = false });
        }

        protected override async Task OnReadAfterAllAsync(SyncContext syncContext)
        {
            // Resolved before reconciliation so it is ready for the cache clear that follows.
            var client = this.ServiceProvider.GetRequiredService<IPublicClient>();
            await RunReconciliationAsync(syncContext, async () =>
            {
                if (ShouldCreateDefaultItems)
                {
                    var defaults = GetDefaultItems().ToArray();
                    foreach (var r in defaults)
                    {
                        // Seeding inserts directly with no name check, unlike CreateDefaultRole.
                        await this.Database.Roles.InsertAsync(r);
                    }
                    LogDefaultItemsSeeded(defaults.Length);
                }

                if (IsDatabaseConfiguration)
                {
                    // Only the four defaults marked BuiltIn are ensured here; "User" is skipped.
                    foreach (var r in GetDefaultItems().Where(role => role.BuiltIn))
                    {
                        await this.CreateDefaultRole(r);
                    }
                }

                // Runs in every configuration mode; names that already exist exactly are left
                // alone.
                foreach (var r in GetAdditionalDefaultRoles())
                {
                    await this.CreateDefaultRole(r);
                }

                await EnsureDefaultRolePermissionsAsync();
            });
            // A superseded sync skips clearing cached claims.
            if (!syncContext.IsCurrent)
            {
                return;
            }

            await client.ClearCachedClaims();
        }

        public override string FileName
        {
            get
            {
                return "roles.ps1";
            }
        }

        /// <summary>
        /// As an iterator it builds new Role objects on each enumeration, so the two calls above
        /// work on separate instances. Permissions stays null when RolePermissions.GetPermissions
        /// returns null.
        /// </summary>
        protected override IEnumerable<Role> GetDefaultItems()
        {
            yield return new Role
            {
                Name = "Administrator",
                Description = "Administrators can manage settings, create and edit any entity and view all the entities with PowerShell Universal.",
                Policy = string.Format(DefaultPolicy, "false"),
                Permissions = RolePermissions.GetPermissions("Administrator")?.ToList(),
                BuiltIn = true
            };
            yield return new Role
            {
                Name = "Operator",
                Description = "Operators have access to manage and execute scripts, create other entities within PowerShell Universal but cannot manage PowerShell Universal itself.",
                Policy = string.Format(DefaultPolicy, "false"),
                Permissions = RolePermissions.GetPermissions("Operator")?.ToList(),
                BuiltIn = true
            };
            yield return new Role
            {
                Name = "Reader",
                Description = "Readers have read-only access to PowerShell Universal. They cannot make changes to any entity within the system.",
                Policy = string.Format(DefaultPolicy, "false"),
                Permissions = RolePermissions.GetPermissions("Reader")?.ToList(),
                BuiltIn = true
            };

            yield return new Role
            {
                Name = "Execute",
                Description = "Execute scripts within PowerShell Universal.",
                Policy = string.Format(DefaultPolicy, "false"),
                Permissions = RolePermissions.GetPermissions("Execute")?.ToList(),
                BuiltIn = true
            };

            yield return new Role
            {
                Name = "User",
                Description = "Does not have access to the admin console but can be assigned resources like APIs, scripts, dashboards and pages.",
                Policy = string.Format(DefaultPolicy, "false")
            };
        }

        private static IEnumerable<Role> GetAdditionalDefaultRoles()
        {
            return new (string Name, string Description, string? Resource, string? Action)[]
            {
                ("API Editor", "Can create, edit and delete APIs.", "apis", "*"),
                ("API Reader", "Can view APIs.", "apis", "read"),
                ("App Editor", "Can create, edit and delete apps.", "apps", "*"),
                ("App Reader", "Can view apps.", "apps", "read"),
                ("Script Editor", "Can create, edit, delete and execute scripts.", "automation.scripts", "*"),
                ("Script Reader", "Can view scripts.", "automation.scripts", "read"),
                ("Portal Editor", "Can create and edit portal pages and widgets.", "portal", "*"),
                ("Portal Reader", "Can view portal pages and widgets.", "portal", "read"),
                ("Agent", "Can register and connect a remote PowerShell Universal agent.", null, null),
            }.Select(definition => new Role
            {
                Name = definition.Name,
                Description = definition.Description,
                ReadOnly = true,
                BuiltIn = true,
                Permissions = definition.Resource == null
                    ? new List<string>()
                    : new List<string> { $"{definition.Resource}/{definition.Action}" }
            });
        }

        private async Task EnsureDefaultRolePermissionsAsync()
        {
            var existingRoles = Database.GetTable<Role>().ToList();
            foreach (var existing in existingRoles.Where(role => Role.BuiltInRoles.Contains(role.Name, StringComparer.Ordinal)))
            {
                var changed = false;
                // Default permissions only fill a null or empty list and never overwrite
                // permissions that are already set.
                if (existing.Permissions == null || existing.Permissions.Count == 0)
                {
                    var defaultPermissions = RolePermissions.GetPermissions(existing.Name)?.ToList();
                    if (defaultPermissions != null && defaultPermissions.Count > 0)
                    {
                        existing.Permissions = defaultPermissions;
                        changed = true;
                    }
                }

                // Every role here is named in BuiltInRoles, so a stored match that lacks the flag
                // gets it back.
                if (Role.BuiltInRoles.Contains(existing.Name, StringComparer.Ordinal) && !existing.BuiltIn)
                {
                    existing.BuiltIn = true;
                    changed = true;
                }

                if (changed)
                {
                    await Database.Roles.UpdateAsync(existing);
                }
            }
        }

        private async Task CreateDefaultRole(Role role)
        {
            // The table is re-read on each call, so roles inserted earlier in the same loop are
            // seen.
            var existingRoles = this.Database.GetTable<Role>().ToArray();

            if (existingRoles.FirstOrDefault(existing => string.Equals(existing.Name, role.Name, StringComparison.Ordinal)) != null)
            {
                return;
            }

            var caseInsensitiveMatch = existingRoles.FirstOrDefault(existing => string.Equals(existing.Name, role.Name, StringComparison.OrdinalIgnoreCase));
            // Example: an existing custom "administrator" does not block inserting
            // "Administrator". A warning is logged and both roles end up stored.
            if (caseInsensitiveMatch != null)
            {
                logger ??= this.ServiceProvider.GetService<ILogger<ConfigurationScript<Role>>>();
                logger?.LogWarning("The built-in {BuiltInRole} role takes precedence over the existing custom role {CustomRole}. Rename the custom role to restore its permissions.", role.Name, caseInsensitiveMatch.Name);
            }

            await this.Database.InsertAsync(role);
        }

        public override IEnumerable<Role> GetExistingItems()
        {
            // Returns an array snapshot of the table at the time of the call.
            return this.Database.GetTable<Role>().ToArray();
        }
    }
}
