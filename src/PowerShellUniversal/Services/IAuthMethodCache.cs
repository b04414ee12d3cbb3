/*
 * Caches auth scheme states and per-permission-set results. GetPermissionResult returns bool?, so
 * a lookup can yield no value, and results can be cleared per key or all at once.
 */
namespace PowerShellUniversal.Services;

public interface IAuthMethodCache
{
    void CacheAuthMethodState(string scheme, bool state);
    bool IsMethodEnabled(string scheme);
    bool ShouldTransformPrincipal(string authType);
    void CachePermissionResult(string permissionSetKey, string permission, bool result);
    bool? GetPermissionResult(string permissionSetKey, string permission);
    void ClearPermissionResults(string permissionSetKey);
    void ClearPermissionResults();
}
