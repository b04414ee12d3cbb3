/*
 * Manages role records: create, update, delete and read, with each mutation first validating
 * input, then pausing the configuration watcher while it writes to the database, and optionally
 * serializing roles to file afterward. The public mutation methods pass a private core method to
 * ManagementModelMutation.RunAsync. Deleting a role also strips its name from every identity's
 * comma-separated role list. Policies are PowerShell scripts that are parsed before saving; a
 * script with syntax errors is stored wrapped in a block comment instead of being rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UniversalAutomation;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IModelService<Role>), ServiceLifetime.Transient, true)]
    public class RoleService : IModelService<Role>
    {
        private IDatabase _database;
        private IPowerShellSerializer _serializer;
        private IConfigurationSystemWatcher _configurationSystemWatcher;
        private ILogger<RoleService> _logger;

        public RoleService(IDatabase database, IPowerShellSerializer serializer, IConfigurationSystemWatcher configurationSystemWatcher, ILogger<RoleService> logger)
        {
            _database = database;
            _serializer = serializer;
            _configurationSystemWatcher = configurationSystemWatcher;
            _logger = logger;
        }

        [Permission("security.roles", "create")]
        public Task<Role> CreateAsync(ModelOperationContext<Role> context)
        {
            // The core method runs as a lambda, so argument checks happen inside RunAsync rather
            // than before it is called.
            return ManagementModelMutation.RunAsync(async () => await CreateCoreAsync(context));
        }

        private async Task<Role> CreateCoreAsync(ModelOperationContext<Role> context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var role = context.Item ?? throw new ArgumentNullException("role");
            ValidateRole(role);
            // Roles created through this path can never be marked built-in, whatever the caller
            // sent.
            role.BuiltIn = false;

            // The duplicate-name check runs before the watcher is paused, so a duplicate fails
            // without opening a pause scope.
            if (_database.GetTable<Role>().GetByName(role.Name) is not null)
            {
                throw new InvalidOperationException("Role with the same name already exists.");
            }

            // The pause scope is disposed only when the method returns, so the insert and the
            // serialization both happen while the watcher is paused.
            using var scope = _configurationSystemWatcher.Pause();

            // A default policy is written only when the role has no permissions, no claim type and
            // no policy at all.
            if (role.Permissions is null && role.ClaimType is null && role.Policy is null)
            {
                // The interpolation ${"false"} renders as $false, so the default script returns
                // false for every user.
                role.Policy = $@"param(
[Security.ClaimsPrincipal]$User
)
        
<# 
  Policies should return $true or $false to determine whether the user has the particular 
  claim that require them for that role.
#>

${"false"}";
            }

            role.Policy = ValidatePolicy(role.Policy);

            var result = await _database.Roles.InsertAsync(role);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Role, string>(m => m.Name);
            }

            return result;
        }

        [Permission("security.roles", "delete")]
        public Task DeleteAsync(ModelOperationContext<Role> context)
        {
            return ManagementModelMutation.RunAsync(async () => await DeleteCoreAsync(context));
        }

        private async Task DeleteCoreAsync(ModelOperationContext<Role> context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (context.Item == null)
            {
                throw new ArgumentNullException("context.Item");
            }

            // The role is reloaded by Id, so the name used for cleanup comes from the database and
            // not from the caller's copy.
            var role = await _database.GetTable<Role>().GetAsync(context.Item.Id) ?? throw new InvalidOperationException("Role not found.");

            // A built-in role is only logged; the call returns normally and nothing is deleted.
            if (role.BuiltIn)
            {
                _logger.LogError("Attempted to delete built-in role: {RoleName}", role.Name);
                return;
            }

            using var scope = _configurationSystemWatcher.Pause();
            await _database.GetTable<Role>().DeleteAsync(role);

            // Remove role assignments
            var identities = ((IUaQueryable<Identity>)_database.GetTable<Identity>()).ToList();
            
            foreach (var identity in identities)
            {
                if (!string.IsNullOrWhiteSpace(identity.RoleName) && !string.IsNullOrWhiteSpace(role.Name))
                {
                    // The list is split on commas and trimmed, so "Admin, Reader" with role
                    // "admin" becomes ["Admin","Reader"], and the filter leaves ["Reader"].
                    var roleNames = identity.RoleName
                        .Split(',')
                        .Select(r => r.Trim())
                        .ToList();

                    var updatedRoleNames = roleNames
                        .Where(role2 => !role2.Equals(role.Name, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    // An identity is written back only if a name was removed; the rejoined string
                    // uses bare commas, so it becomes "Reader".
                    if (updatedRoleNames.Count != roleNames.Count)
                    {
                        identity.RoleName = string.Join(",", updatedRoleNames);
                        await _database.GetTable<Identity>().UpdateAsync(identity);
                    }
                }
            }

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Role, string>(m => m.Name);
            }
        }

        [Permission("security.roles", "update")]
        public Task<Role> UpdateAsync(ModelOperationContext<Role> context)
        {
            return ManagementModelMutation.RunAsync(async () => await UpdateCoreAsync(context));
        }

        private async Task<Role> UpdateCoreAsync(ModelOperationContext<Role> context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var role = context.Item ?? throw new ArgumentNullException("role");
            ValidateRole(role);

            using var scope = _configurationSystemWatcher.Pause();

            // Make sure the role exists first
            var oldRole = await Get(context.Item.Id);

            if (oldRole is null)
            {
                throw new InvalidOperationException("Role not found.");
            }

            // Built-in roles may still be edited, but the name comparison here is case-sensitive,
            // so a change in letter case also counts as a rename.
            if (oldRole.BuiltIn && !string.Equals(oldRole.Name, role.Name, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Built-in roles cannot be renamed.");
            }

            var duplicateRole = _database.GetTable<Role>().GetByName(role.Name);

            // Excluding the same Id lets a role keep its own name during an update.
            if (duplicateRole is not null && duplicateRole.Id != role.Id)
            {
                throw new InvalidOperationException("Role with the same name already exists.");
            }

            // BuiltIn is always taken from the stored role, so callers cannot set or clear it.
            role.BuiltIn = oldRole.BuiltIn;

            // These two checks switch a role between policy mode and claim mode. If the old role
            // had neither and the new one sets both, the claims are cleared first, so the second
            // check sees a null ClaimType and the policy is kept.
            if (oldRole.Policy == null && role.Policy != null)
            {
                role.ClaimType = null;
                role.ClaimValue = null;
            }

            if (oldRole.ClaimType == null && role.ClaimType != null)
            {
                role.Policy = null;
            }

            role.Policy = ValidatePolicy(role.Policy);

            await _database.Roles.UpdateAsync(role);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Role, string>(m => m.Name);
            }

            return role;
        }

        [Permission("security.roles", "read")]
        public async Task<Role> Get(LongRequest id)
        {
            return await _database.GetTable<Role>().GetAsync((long)id);
        }

        [Permission("security.roles", "read")]
        public async Task<IEnumerable<Role>> GetAll()
        {
            return await _database.GetTable<Role>().GetAsync();
        }

        private static string ValidatePolicy(string policy)
        {
            // Both null and empty input are saved as null.
            if (string.IsNullOrEmpty(policy))
            {
                return null;
            }

            System.Management.Automation.Language.Parser.ParseInput(policy, out _, out System.Management.Automation.Language.ParseError[] errors);

            // The parse result is discarded; only the error count decides the outcome.
            if (errors.Length == 0)
            {
                return policy;
            }

            // On errors the original text is returned inside <# #> between marker lines, so the
            // saved policy becomes a comment-only script holding the broken source.
            var errorPolicy = new System.Text.StringBuilder();
            errorPolicy.AppendLine("<#");
            errorPolicy.AppendLine("There were syntax errors generated when saving this role. Please remove the comments and fix the syntax errors.");
            errorPolicy.AppendLine("------");
            errorPolicy.AppendLine(policy);
            errorPolicy.AppendLine("------");
            errorPolicy.AppendLine("#>");

            return errorPolicy.ToString();
        }

        private static void ValidateRole(Role role)
        {
            if (String.IsNullOrWhiteSpace(role.Name))
            {
                throw new ArgumentException("Role names cannot be empty.", nameof(role));
            }

            // A null permission list is treated as empty, and each entry is passed to
            // Permission.ValidateIdentifier.
            foreach (var permission in role.Permissions ?? new List<string>())
            {
                Permission.ValidateIdentifier(permission);
            }
        }
    }
}
