/*
 * Resolves paths for endpoints, scripts and items, with an optional base path.
 */
namespace PowerShellUniversal.Platform;

public interface IPathService
{
    string GetEndpointPath(Endpoint endpoint);
    string GetScriptPath(Script script);
    string GetItemPath(string path, string basePath = null);
}
