/*
 * Bit flags for product features, one bit each, from Api (1) through Intelligence (1 << 11 =
 * 2048); None is 0. Combine members with | and test them with & or HasFlag.
 */
namespace PowerShellUniversal
{
    [System.Flags]
    public enum Features
    {
        None = 0,
        Api  = 1 << 0,
        Scripts = 1 << 1,
        Terminals = 1 << 2,
        Dashboards = 1 << 3,
        Pages = 1 << 4,
        RateLimiting = 1 << 5,
        PublishedFolders = 1 << 6,
        Templates = 1 << 7,
        Protect = 1 << 8,
        ServiceCatalog = 1 << 9,
        Workflows = 1 << 10,
        Intelligence = 1 << 11,
    }
}
