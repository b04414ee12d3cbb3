/*
 * Holds a permission check name; nameof makes its value equal to its own identifier.
 */
namespace PowerShellUniversal
{
    public static class GrpcFineGrainedPermissionChecks
    {
        public const string JobReadPermission = nameof(JobReadPermission);
    }
}
