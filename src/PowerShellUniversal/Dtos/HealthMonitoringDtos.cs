/*
 * Carries per-minute counts as points and groups three series of them, for API requests, app
 * events and session starts, into one snapshot with start, end and last-updated times.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal.Dtos
{
    public sealed class HealthMonitoringPoint
    {
        /// <summary>
        /// Stores both values as given; a DateTime's Kind is neither converted nor checked, and a
        /// point cannot change after construction.
        /// </summary>
        public HealthMonitoringPoint(DateTime minuteUtc, long? count)
        {
            MinuteUtc = minuteUtc;
            Count = count;
        }

        public DateTime MinuteUtc { get; }

        /// <summary>
        /// Nullable, so a minute can hold no count at all, which differs from a count of zero.
        /// </summary>
        public long? Count { get; }
    }

    public sealed class HealthMonitoringSnapshot
    {
        public DateTime StartUtc { get; set; }

        public DateTime EndUtc { get; set; }

        /// <summary>
        /// Null when no update time has been set.
        /// </summary>
        public DateTime? LastUpdatedUtc { get; set; }

        public IReadOnlyList<HealthMonitoringPoint> ApiRequests { get; set; }

        public IReadOnlyList<HealthMonitoringPoint> AppEvents { get; set; }

        public IReadOnlyList<HealthMonitoringPoint> SessionStarts { get; set; }
    }
}
