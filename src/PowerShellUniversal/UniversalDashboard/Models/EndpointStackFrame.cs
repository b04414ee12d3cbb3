/*
 * Points at one place in an endpoint: its EndpointId and a line number.
 */
using UniversalDashboard.Interfaces;

namespace UniversalDashboard.Models
{
    public class EndpointStackFrame
    {
        public string EndpointId { get; set; }
        public int Line { get; set; }
    }
}
