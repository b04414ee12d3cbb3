/*
 * Builds authorization policy names as strings by joining a fixed prefix, a resource and,
 * optionally, an access word after a slash.
 */
namespace PowerShellUniversal.Authentication
{
    public static class PermissionPolicy
    {
        private static string PolicyPrefix = "PERMISSION_";

        public static string GetPolicyName(string resource, string access)
        {
            return PolicyPrefix + resource + "/" + access;
        }

        public static string GetPolicyName(string resource, IModel model)
        {
            // An Id of 0 selects create, so the resource "Modules" gives
            // "PERMISSION_Modules/create". A null model or a nonzero Id gives update.
            return GetPolicyName(resource, model != null && model.Id == 0 ? "create" : "update");
        }

        public static string GetPolicyName(string resource)
        {
            return PolicyPrefix + resource;
        }

        public static string GetBlank()
        {
            return PolicyPrefix ?? "";
        }
    }
}
