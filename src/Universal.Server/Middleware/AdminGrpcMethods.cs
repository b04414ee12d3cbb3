/*
 * Recognizes admin gRPC method paths by a case-insensitive prefix; a null method returns false.
 */
namespace Universal.Server.Middleware;

internal static class AdminGrpcMethods
{
    private const string PathPrefix = "/daldevel.powershelluniversal.admin.v1.";

    internal static bool IsAdminMethod(string method) =>
        method is not null && method.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
}
