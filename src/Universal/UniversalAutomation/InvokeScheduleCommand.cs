/*
 * Triggers a server-side schedule. The schedule is found in one of three ways: by its numeric id,
 * by a case-insensitive name, or from a Schedule object piped in. Once found, the schedule service
 * is asked to trigger it by that id. If resolution finds nothing, or a piped schedule has neither
 * an id nor a name, a terminating error is raised and the trigger call is never reached.
 */
using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Invoke, "PSUSchedule", DefaultParameterSetName = "Id")]
    public class InvokeScheduleCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Schedule")]
        public Schedule Schedule { get; set; }

        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Id")]
        public long Id { get; set; }

        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Name")]
        public string Name { get; set; }

        protected override void ProcessRecord()
        {
            var service = GetService<IScheduleService>();
            // The trigger uses the Id of the schedule fetched from the service, so a piped object
            // that carries only a Name still works.
            var resolved = ResolveSchedule(service);
            service.TriggerAsync(resolved.Id).ToResult();
        }

        private Schedule ResolveSchedule(IScheduleService service)
        {
            Schedule scheduleResult = null;
            // Holds the text shown in the not-found error; the name-based branches overwrite it.
            var lookup = Id.ToString();

            if (ParameterSetName == "Id")
            {
                scheduleResult = service.Get(Id).ToResult();
            }
            else if (ParameterSetName == "Name")
            {
                lookup = Name;
                // Name lookup fetches every schedule and keeps the first case-insensitive match,
                // so duplicate names resolve to whichever comes first.
                scheduleResult = service.GetAll()
                    .ToResult()
                    .FirstOrDefault(model => model.Name.EqualsIgnoreCase(Name));
            }
            else if (Schedule != null)
            {
                // An Id of 0 counts as unset, so a piped object with Id 0 and a blank name cannot
                // be looked up at all.
                if (Schedule.Id == 0 && string.IsNullOrWhiteSpace(Schedule.Name))
                {
                    ThrowTerminatingError(new ErrorRecord(
                        new ArgumentException("Schedule must include either a valid Id or Name when passed via pipeline.", nameof(Schedule)),
                        "ScheduleInvalid",
                        ErrorCategory.InvalidArgument,
                        Schedule));
                }

                // The error text prefers the name and falls back to the id, e.g. Id 7 with a null
                // Name gives "7".
                lookup = Schedule.Name ?? Schedule.Id.ToString();
                // A nonzero Id wins over the name; Id 0 falls back to a name search.
                scheduleResult = Schedule.Id == 0
                    ? service.GetAll().ToResult().FirstOrDefault(model => model.Name.EqualsIgnoreCase(Schedule.Name))
                    : service.Get(Schedule.Id).ToResult();
            }

            // ThrowTerminatingError does not return normally, so the return below only ever hands
            // back a found schedule.
            if (scheduleResult == null)
            {
                ThrowTerminatingError(new ErrorRecord(
                    new ItemNotFoundException($"Schedule '{lookup}' was not found."),
                    "ScheduleNotFound",
                    ErrorCategory.ObjectNotFound,
                    lookup));
            }

            return scheduleResult;
        }
    }
}
