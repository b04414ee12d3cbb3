/*
 * Two package lists: the most downloaded packages and the newest ones.
 */
using UniversalDashboard.Interfaces;

namespace PowerShellUniversal
{
    public class MarketplaceOverview
    {
        public MarketplaceModule[] MostDownloadedPackages { get; set; }
        public MarketplaceModule[] NewPackages { get; set; }
    }
}
