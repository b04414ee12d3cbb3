/*
 * Lets a paged view model turn itself into query parameter name and value pairs.
 */
using System.Collections.Generic;

namespace UniversalAutomation.ViewModels
{
    public interface IPagedViewModel
    {
        Dictionary<string, string> ToQueryParameters();
    }
}
