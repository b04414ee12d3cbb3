/*
 * Lists schedules from the schedule service, each with its execution time, and filters them in
 * memory. Piped identities or scripts are handled in ProcessRecord, one filter per input object,
 * while the All, Id and Name sets run once in EndProcessing. Every branch first downloads the full
 * schedule list and narrows it locally instead of asking the service for a subset.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{

    [Cmdlet(VerbsCommon.Get, "PSUSchedule", DefaultParameterSetName = "All")]
    public class GetScheduleCommand : GrpcCommand
    {
        
        [Parameter(
            Mandatory = true, 
            ParameterSetName = "Id",
            Position = 0)]
        public long Id { get; set; }
        
        [Parameter(
            Mandatory = true, 
            ParameterSetName = "Name",
            Position = 0)]            
        public string Name { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = "Identity",
            Position = 0,
            ValueFromPipeline = true)]
        public Identity Identity { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = "Script",
            Position = 0,
            ValueFromPipeline = true)]
        public Script Script { get; set; }
        
        protected override void ProcessRecord()
        {
            // The two if blocks do not overlap, and sets other than Identity and Script fall
            // through without output here.
            var service = GetService<IScheduleService>();

            if (ParameterSetName == "Identity")
            {
                var schedules = service.GetScheduleWithExecutionTimeAsync().ToResult();
                
                // Matches case-insensitively on the identity name; for example a piped identity
                // Admin also matches schedules stored as admin.
                schedules = schedules.Where(s => s.Identity.EqualsIgnoreCase(Identity.Name)).ToList();
                WriteObject(schedules, true);
            }
            
            if (ParameterSetName == "Script")
            {
                var schedules = service.GetScheduleWithExecutionTimeAsync().ToResult();
                
                schedules = schedules.Where(s => s.Script.EqualsIgnoreCase(Script.FullPath)).ToList();
                WriteObject(schedules, true);
            }
        }
        
        protected override void EndProcessing()
        {
            var service = GetService<IScheduleService>();

            if (ParameterSetName == "All")
            {
                WriteObject(service.GetScheduleWithExecutionTimeAsync().ToResult(), true);
            }
            else if (ParameterSetName == "Id")
            {
                var schedules = service.GetScheduleWithExecutionTimeAsync().ToResult();

                // Id and Name lookups return only the first match, or null when none exists.
                var schedule = schedules.FirstOrDefault(m => m.Id == Id);
                
                WriteObject(schedule);
            }
            else if (ParameterSetName == "Name")
            {
                var schedules = service.GetScheduleWithExecutionTimeAsync().ToResult();

                // Unlike the Identity and Script filters, this name comparison uses == and is
                // case-sensitive.
                var schedule = schedules.FirstOrDefault(m => m.Name == Name);

                WriteObject(schedule);
            }
        }
    }
}
