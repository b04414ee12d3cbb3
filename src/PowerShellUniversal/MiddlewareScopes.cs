/*
 * String names for the middleware scopes: request, operation and attempt.
 */
namespace PowerShellUniversal;

public static class MiddlewareScopes
{
    public const string Request = "Request";
    public const string Operation = "Operation";
    public const string Attempt = "Attempt";
}
