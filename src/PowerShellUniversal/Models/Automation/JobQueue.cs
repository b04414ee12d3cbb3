/*
 * Records a queued script run: the script, schedule, target computer or group, dispatcher, time
 * stamp and description, along with a correlation id and an optional job id.
 */
using System;
using PowerShellUniversal;
using PowerShellUniversal.Components;

namespace PowerShellUniversal.Models.Automation
{
    public class JobQueue : IModel
    {
        public long Id { get; set; }
        public string Script { get; set; }
        public string Schedule { get; set; }
        public string Computer { get; set; }
        public string ComputerGroup { get; set; }
        public string Dispatcher { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Description { get; set; }
        public long? JobId { get; set; }
        public Guid CorrelationId { get; set; }
    }
}
