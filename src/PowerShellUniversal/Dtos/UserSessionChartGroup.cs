/*
 * Chart data point pairing a connected time with a count; the constructor sets both, and both
 * remain settable afterwards.
 */
using System;

namespace PowerShellUniversal.Dtos
{
    public class UserSessionChartGroup
    {
        public UserSessionChartGroup(DateTime connectedTime, int count)
        {
            this.ConnectedTime = connectedTime;
            this.Count = count;
        }

        public DateTime ConnectedTime { get; set; }
        public int Count { get; set; }
    }
}
