/*
 * Data-contract wrapper whose only member is an array of pages.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class PageDashboard
    {
        [DataMember]
        public Page[] Pages { get; set; }
    }
}
