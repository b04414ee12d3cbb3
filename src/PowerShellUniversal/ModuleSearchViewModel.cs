/*
 * One page of module search results, together with the search term and the paging counts that go
 * with it.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class ModuleSearchViewModel
    {
        public IEnumerable<ModuleInfo> Modules { get; set; }
        public string SearchTerm { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int TotalItems { get; set; }
    }
}
