using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Data
{
    /// <summary>
    /// One page of results with the count of every matching item.
    /// </summary>
    [DataContract]
    public class DataPage<T>
    {
        [DataMember(Order = 1)]
        public IEnumerable<T> Results { get; set; }

        [DataMember(Order = 2)]
        public int TotalCount { get; set; }
    }
}
