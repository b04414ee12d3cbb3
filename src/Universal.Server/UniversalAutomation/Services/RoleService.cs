/*
 * Handles create, read, update and delete for roles, with each method gated by a "security.roles"
 * permission attribute. Create and update first pass the role's policy text through
 * ValidatePolicy, so a policy with syntax errors is stored in commented-out form. Each write goes
 * to the database first. Only after that, and only when the context asks for it, is the roles file
 * rewritten through the serializer. Reads go straight to the role table.
 */
using PowerShellUniversal;
using System.Linq;
using PowerShellUniversal.Platform;
using System.Threading.Tasks;
using System.Management.Automation.Language;
using System.Text;
using System.Collections.Generic;
using System;
using Microsoft.Extensions.DependencyInjection;

namespace UniversalAutomation.Services
{
    [Service(typeof(IModelService<Role>), ServiceLifetime.Transient, true)]
    public class RoleService : IModelService<Role>
   {
      IDatabase _database;
      IPowerShellSerializer _serializer;

      public RoleService(IDatabase database, IPowerShellSerializer serializer)
      {
         _database = database;
         _serializer = serializer;
      }

      [Permission("security.roles", "create")]
      public async Task<Role> CreateAsync(ModelOperationContext<Role> context)
      {
         var role = context.Item;

         // Names are matched exactly with ==. A duplicate name throws before the policy is touched
         // or anything is written.
         if (_database.GetTable<Role>().Any(m => m.Name == context.Item.Name))
         {
            throw new Exception("Role with the same name already exists.");
         }

         // The policy is checked before the insert, so the stored row and the file written from it
         // hold a policy that parses.
         role.Policy = ValidatePolicy(role.Policy);
         // The role returned by InsertAsync replaces the incoming item, and that returned role is
         // what callers get back.
         role = await _database.Roles.InsertAsync(role);
  
         if (context.Serialize)
         {
            // The serializer runs after the database write, so it reflects the new row. Name is
            // the selector passed to it for roles.
            await _serializer.SerializeToFileAsync<Role, string>(m => m.Name); 
         }
         
         return role;
      }

      [Permission("security.roles", "delete")]
      public async Task DeleteAsync(ModelOperationContext<Role> context)
      {
         var role = context.Item;
         await _database.Roles.DeleteAsync(role);
  
         if (context.Serialize)
         {
            await _serializer.SerializeToFileAsync<Role, string>(m => m.Name); 
         }
      }

      [Permission("security.roles", "update")]
      public async Task<Role> UpdateAsync(ModelOperationContext<Role> context)
      {
         var role = context.Item;
         // Update has no name check. It applies the same policy rewrite as create before saving.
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
         var role = await _database.GetTable<Role>().GetAsync(id);
         return role;
      }

      [Permission("security.roles", "read")]
      public async Task<IEnumerable<Role>> GetAll()
      {
         var roles = await _database.GetTable<Role>().GetAsync();
         return roles;
      }

      /// <summary>
      /// Returns the policy unchanged when it is null or empty or when it parses cleanly. Otherwise
      /// every line of the policy text is commented out with a PowerShell line comment so the saved role still parses,
      /// and the user's text is kept for fixing.
      /// </summary>
      private static string ValidatePolicy(string policy)
      {
         if (string.IsNullOrEmpty(policy))
         {
            return policy;
         }

         // PowerShell's own parser checks the policy. Only the number of parse errors decides
         // whether the text is kept as is.
         Parser.ParseInput(policy, out var tokens, out var parseErrors);

         if (parseErrors.Length == 0)
         {
            return policy;
         }
         var newPolicy = new StringBuilder();
         
         newPolicy.AppendLine("# There were syntax errors generated when saving this role. Please remove the comments and fix the syntax errors.");
         newPolicy.AppendLine("# ------");
         // Splitting on '\n' and trimming '\r' handles both line-ending styles. For example,
         // "param(\r\n$x" gives "# param(" and "# $x", placed between the header line and the two
         // dashed lines.
         foreach (var line in policy.Split('\n'))
         {
            newPolicy.AppendLine("# " + line.TrimEnd('\r'));
         }
         newPolicy.AppendLine("# ------");
         return newPolicy.ToString();
      }
   }
}
