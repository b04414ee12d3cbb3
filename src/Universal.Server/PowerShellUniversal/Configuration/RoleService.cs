/*
 * Manages role records: each create, update or delete runs inside ManagementModelMutation.RunAsync
 * and is tied to a "security.roles" permission. Every mutation first checks the role name and its
 * permission identifiers. Writes happen while the configuration watcher is paused, and when the
 * context asks for it the roles are serialized to file with Name as the key. Policies are
 * normalized before storing, and built-in roles are protected from deletion and renaming.
 */
using System;
using System.Linq;
using System.Management.Automation.Language;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using PowerShellUniversal.Extensibility.Persistence.Extensions;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IModelService<Role>), ServiceLifetime.Transient, true)]
    public class RoleService : IModelService<Role>
    {
        private readonly IDatabase _database;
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
            => ManagementModelMutation.RunAsync(() => this.CreateCoreAsync(context));

        private async Task<Role> CreateCoreAsync(ModelOperationContext<Role> context)
        {
            ArgumentNullException.ThrowIfNull(context);
            var role = context.Item;
            ArgumentNullException.ThrowIfNull(role);

            ValidateRole(role);
            // Whatever the caller sent, a created role never carries the built-in flag.
            role.BuiltIn = false;

            // The duplicate-name check runs before the watcher is paused, so a rejected create
            // never opens a pause scope.
            if (this._database.GetTable<Role>().GetByName(role.Name) != null)
            {
                throw new InvalidOperationException("Role with the same name already exists.");
            }

            // The pause scope is disposed when the method returns, so it covers both the insert
            // and the serialization.
            using var scope = _configurationSystemWatcher.Pause();

            // A role with no permissions, claim type or policy gets the default policy with
            // "false" filled into {0}, so its script ends by returning $false.
            if (role.Permissions == null && role.ClaimType == null && role.Policy == null)
            {
                role.Policy = string.Format(Configuration.RolesConfigurationScript.DefaultPolicy, "false");
            }

            role.Policy = ValidatePolicy(role.Policy);
            // The role is reassigned so the caller gets back the object the database insert
            // returned.
            role = await this._database.Roles.InsertAsync(role);

            if (context.Serialize)
            {
                await this._serializer.SerializeToFileAsync<Role, string>(m => m.Name);
            }
            return role;
        }

        [Permission("security.roles", "delete")]
        public Task DeleteAsync(ModelOperationContext<Role> context)
            => ManagementModelMutation.RunAsync(() => this.DeleteCoreAsync(context));

        private async Task DeleteCoreAsync(ModelOperationContext<Role> context)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentNullException.ThrowIfNull(context.Item);

            // The role is reloaded by id, so the built-in check and the name used to clean up
            // identities come from the stored record, not from the caller's copy.
            var item = await this._database.GetTable<Role>().GetAsync(context.Item.Id);

            if (item == null)
            {
                throw new InvalidOperationException("Role not found.");
            }

            // A built-in role is only logged and the method returns normally, so the caller sees
            // no exception.
            if (item.BuiltIn)
            {
                _logger.LogError("Attempted to delete built-in role: {RoleName}", item.Name);
                return;
            }

            using var scope = _configurationSystemWatcher.Pause();

            await this._database.GetTable<Role>().DeleteAsync(item);

            var identities = this._database.GetTable<Identity>().ToList();

            foreach (var identity in identities)
            {
                if (!string.IsNullOrWhiteSpace(identity.RoleName) && !string.IsNullOrWhiteSpace(item.Name))
                {
                    // Example: deleting "reader" when RoleName is "Administrator, Reader" gives
                    // ["Administrator", "Reader"], then ["Administrator"] after the
                    // case-insensitive filter. The counts differ, so "Administrator" is saved,
                    // joined without spaces. A list without the role is left untouched.
                    var currentRoles = identity.RoleName.Split(',').Select(r => r.Trim()).ToList();

                    var newRoles = currentRoles.Where(role => !role.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).ToList();

                    if (newRoles.Count != currentRoles.Count)
                    {
                        identity.RoleName = string.Join(",", newRoles);
                        await _database.GetTable<Identity>().UpdateAsync(identity);
                    }
                }
            }

            if (context.Serialize)
            {
                await this._serializer.SerializeToFileAsync<Role, string>(m => m.Name);
            }
        }

        [Permission("security.roles", "update")]
        public Task<Role> UpdateAsync(ModelOperationContext<Role> context)
            => ManagementModelMutation.RunAsync(() => this.UpdateCoreAsync(context));

        private async Task<Role> UpdateCoreAsync(ModelOperationContext<Role> context)
        {
            ArgumentNullException.ThrowIfNull(context);
            var role = context.Item;
            ArgumentNullException.ThrowIfNull(role);

            ValidateRole(role);

            using var _ = _configurationSystemWatcher.Pause();

            // A null result means the id is unknown, and the update is rejected before any name
            // checks.
            var currentRole = await Get((LongRequest)context.Item.Id);
            if (currentRole == null)
            {
                throw new InvalidOperationException("Role not found.");
            }

            // The comparison is ordinal, so even a change in letter case counts as renaming a
            // built-in role.
            if (currentRole.BuiltIn && !string.Equals(currentRole.Name, role.Name, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Built-in roles cannot be renamed.");
            }

            var existingRole = this._database.GetTable<Role>().GetByName(role.Name);
            // A name match only conflicts when it belongs to a different id, which lets a role
            // keep its own name.
            if (existingRole != null && existingRole.Id != role.Id)
            {
                throw new InvalidOperationException("Role with the same name already exists.");
            }

            // The built-in flag always comes from the stored record, so an update cannot set or
            // clear it.
            role.BuiltIn = currentRole.BuiltIn;

            // Moving from claim-based to policy-based matching clears the claim fields. If the
            // stored role had neither a policy nor a claim type and the update sends both, the
            // claim is cleared here, so the next check sees a null ClaimType and keeps the policy.
            if (currentRole.Policy == null && role.Policy != null)
            {
                role.ClaimType = null;
                role.ClaimValue = null;
            }

            if (currentRole.ClaimType == null && role.ClaimType != null)
            {
                role.Policy = null;
            }

            role.Policy = ValidatePolicy(role.Policy);
            await this._database.Roles.UpdateAsync(role);

            if (context.Serialize)
            {
                await this._serializer.SerializeToFileAsync<Role, string>(m => m.Name);
            }

            return role;
        }

        [Permission("security.roles", "read")]
        // Retrieves a role by its unique identifier.
        public async Task<Role> Get(LongRequest id)
        {
            // UpdateCoreAsync treats a null result as "Role not found".
            return await this._database.GetTable<Role>().GetAsync((long)id);
        }

        [Permission("security.roles", "read")]
        // Retrieves all roles in the database.
        public async Task<System.Collections.Generic.IEnumerable<Role>> GetAll()
        {
            return await this._database.GetTable<Role>().GetAsync();
        }

        /// <summary>
        /// An empty policy is stored as null. A script with parse errors comes back with every line
        /// behind "# ", with a note ahead of it, so the stored text parses as a comment.
        /// </summary>
        private static string? ValidatePolicy(string? policy)
        {
            if (string.IsNullOrEmpty(policy))
            {
                return null;
            }

            // Only the error array matters; the tokens are ignored.
            Parser.ParseInput(policy, out var tokens, out var errors);

            if (errors.Length == 0)
            {
                return policy;
            }

            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("# There were syntax errors generated when saving this role. Please remove the comments and fix the syntax errors.");
            stringBuilder.AppendLine("# ------");
            // Splitting on '\n' and trimming '\r' handles both LF and CRLF text. For example,
            // "return $true\r\n}" becomes "# return $true" and "# }".
            foreach (var line in policy.Split('\n'))
            {
                stringBuilder.AppendLine("# " + line.TrimEnd('\r'));
            }
            stringBuilder.AppendLine("# ------");
            return stringBuilder.ToString();
        }

        private static void ValidateRole(Role role)
        {
            if (string.IsNullOrWhiteSpace(role.Name))
            {
                throw new ArgumentException("Role names cannot be empty.", nameof(role));
            }

            // Null permissions count as an empty list, and each identifier is passed to
            // Permission.ValidateIdentifier.
            foreach (var permission in role.Permissions ?? new System.Collections.Generic.List<string>())
            {
                Permission.ValidateIdentifier(permission);
            }
        }
    }
}
