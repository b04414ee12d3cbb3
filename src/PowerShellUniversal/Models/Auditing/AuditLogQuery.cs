/*
 * Filter, sort and paging criteria for audit log lookups. Nullable filters default to null, the
 * sort field to null, sorting to descending, and paging to Skip 0 and Take 25, so an empty query
 * asks for the first 25 entries.
 */
using System;

namespace PowerShellUniversal.Models.Auditing
{
    public class AuditLogQuery
    {
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public string? Action { get; set; }
        public string? Feature { get; set; }
        public string? Resource { get; set; }
        public string? UserName { get; set; }
        public bool? Success { get; set; }
        public string? SearchText { get; set; }
        public string? SortField { get; set; }
        public bool SortDescending { get; set; } = true;
        public int Skip { get; set; } = 0;
        public int Take { get; set; } = 25;
    }
}
