/*
 * Categories a marketplace module can belong to.
 */
namespace PowerShellUniversal
{
    public enum MarketplaceModuleType
    {
        Dashboard,
        Control,
        GitHubRepo,
        Tool
    }
}
