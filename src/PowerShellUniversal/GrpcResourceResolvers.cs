/*
 * String keys for resource resolvers. Each constant equals its own name through nameof, so
 * renaming a member also changes the stored string.
 */
namespace PowerShellUniversal
{
    public static class GrpcResourceResolvers
    {
        public const string RequestResource = nameof(RequestResource);
        public const string Job = nameof(Job);
        public const string ScriptInvocation = nameof(ScriptInvocation);
    }
}
