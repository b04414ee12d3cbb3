/*
 * Deletes one schedule per record through IScheduleService, found by Id, found by exact Name, or
 * passed in as an object. Each route calls ShouldProcess first, and with ConfirmImpact High
 * PowerShell prompts by default unless -Confirm:$false is given.
 */
using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUSchedule", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High, DefaultParameterSetName = "All")]
    public class RemoveScheduleCommand : GrpcCommand
    {
        [Parameter(Mandatory = true,ValueFromPipeline = true,ParameterSetName = "Schedule",Position=0)]
        public Schedule Schedule { get; set; }
        [Parameter(Mandatory = true,ParameterSetName = "Id",Position=0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true,ParameterSetName = "Name",Position=0)]
        public string Name { get; set; }

        protected override void ProcessRecord()
        {
            var securityContext = GetService<IScheduleService>();

            if (ParameterSetName == "Id")
            {
                var schedule = securityContext.Get(Id).ToResult();
                if (ShouldProcess(schedule.Name, "Remove schedule"))
                {
                    securityContext.DeleteAsync(schedule).ToResult();
                }
            }
            else if (ParameterSetName == "Name")
            {
                // The name lookup loads every schedule and compares with ==, so matching is
                // case-sensitive. With duplicate names only the first match is removed, and no
                // match throws ArgumentException.
                var schedule = securityContext.GetScheduleWithExecutionTimeAsync().ToResult().FirstOrDefault(m => m.Name == Name);
                if (schedule == null)
                {
                    throw new ArgumentException($"No schedule found with name '{Name}'");
                }

                if (ShouldProcess(schedule.Name, "Remove schedule"))
                {
                    securityContext.DeleteAsync(schedule).ToResult();
                }
            }
            else
            {
                // Any parameter set other than Id and Name is handled as the Schedule object set.
                if (ShouldProcess(Schedule.Name, "Remove schedule"))
                {
                    securityContext.DeleteAsync(Schedule).ToResult();
                }
            }
        }
    }
}
