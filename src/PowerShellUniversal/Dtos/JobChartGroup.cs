/*
 * Chart data point pairing an end time and a job status with a count; the constructor sets all
 * three, but each remains settable.
 */
using System;

namespace PowerShellUniversal.Dtos
{
    public class JobChartGroup
    {
        public JobChartGroup(DateTime endTime, int count, JobStatus status)
        {
            this.EndTime = endTime;
            this.Count = count;
            this.Status = status;
        }

        public DateTime EndTime { get;set; }
        public int Count { get; set; }
        public JobStatus Status { get; set; }
    }
}
