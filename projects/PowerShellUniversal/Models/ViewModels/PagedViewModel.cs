using System.Collections.Generic;
using System.Runtime.Serialization;
using PowerShellUniversal;

namespace UniversalAutomation.ViewModels
{
    /// <summary>
    /// One page of items with the paging and ordering that produced it. Total counts every
    /// matching item, not just this page.
    /// </summary>
    [DataContract]
    public class PagedViewModel<T> : IPagedViewModel
    {
        public virtual IEnumerable<T> Page { get; set; }

        public virtual int Take { get; set; }

        public virtual int Skip { get; set; }

        public virtual long? Total { get; set; }

        public virtual string OrderBy { get; set; }

        public virtual OrderDirection OrderDirection { get; set; }

        /// <summary>
        /// Skip and Take are always sent; the ordering only when OrderBy is set, with the direction
        /// as its number.
        /// </summary>
        public virtual Dictionary<string, string> ToQueryParameters()
        {
            var parameters = new Dictionary<string, string>
            {
                { nameof(Skip), Skip.ToString() },
                { nameof(Take), Take.ToString() }
            };

            if (!string.IsNullOrEmpty(OrderBy))
            {
                parameters.Add(nameof(OrderBy), OrderBy);
                parameters.Add(nameof(OrderDirection), ((int)OrderDirection).ToString());
            }

            return parameters;
        }
    }
}
