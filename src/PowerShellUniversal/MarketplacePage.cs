/*
 * One page of package listings plus paging counts, with Type and OrderBy kept as plain strings.
 */
using System;
using UniversalDashboard.Interfaces;

namespace PowerShellUniversal
{
    public class MarketplacePage
    {
        public MarketplaceModule[] Modules { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public string Type { get; set; }
        public string OrderBy { get; set; }
        public int TotalItems { get; set; }
    }
}
