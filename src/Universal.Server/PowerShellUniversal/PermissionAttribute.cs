/*
 * Turns a resource and access pair into an authorization policy name, and recovers that pair from
 * the name.
 */
using Microsoft.AspNetCore.Authorization;

namespace PowerShellUniversal
{
    public class PermissionAttribute : AuthorizeAttribute
    {
        internal const string PolicyPrefix = "PERMISSION_";
        private const string Separator = "_";

        public PermissionAttribute(string resource, string access)
        {
            // Example: resource security.identities with access create gives the policy
            // PERMISSION__security.identities/create. GetPermissionsFromPolicy removes the prefix
            // and the leading underscores, returning security.identities/create.
            Policy = $"{PolicyPrefix}{Separator}{resource}/{access}";
        }

        public static string GetPermissionsFromPolicy(string policyName)
        {
            return policyName.Replace(PolicyPrefix, string.Empty).TrimStart('_');
        }
    }
}
