/*
 * Update checking: run a check, read the current, asset and build versions and any update found,
 * and fetch release notes as HTML.
 */
using System.Threading.Tasks;

namespace PowerShellUniversal
{

    public interface IUpdateCheckService
    {
        Task CheckForUpdates();
        string GetCurrentVersion();
        string GetAssetVersion();
        Update? GetUpdate();
        string GetCurrentBuildVersion();
        Task<string> GetReleaseNotesHtmlAsync(string version, string? releaseNotesUrl = null);
    }
}
