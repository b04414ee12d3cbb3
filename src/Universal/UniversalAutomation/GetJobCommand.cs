/*
 * Retrieves jobs from the job data service, either as a filtered, paged list or as a single job
 * with its related jobs. Filter switches and paging values go into a JobPagedViewModel passed to
 * GetJobs, and the returned page is written item by item, after a total count when one is
 * requested. Piped Identity, Script or Schedule inputs are handled once per record in
 * ProcessRecord, while the All, Id and RunId sets run once in EndProcessing. Hide switches are
 * stored inverted, so each view model flag means include.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using UniversalAutomation.ViewModels;

namespace UniversalAutomation
{
    /// <summary>
    /// SupportsPaging adds -First, -Skip and -IncludeTotalCount, which the code reads through
    /// PagingParameters; the All set applies when no set-specific argument is given.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "PSUJob", DefaultParameterSetName = "All", SupportsPaging = true)]
    public class GetJobCommand : GrpcCommand
    {
        [Parameter(
            Mandatory = true, 
            ParameterSetName = "Id",
            Position = 0)]
        public long Id { get; set; }

        [Parameter(
            Mandatory = true, 
            ParameterSetName = "RunId",
            Position = 0)]
        public Guid RunId { get; set; }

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

        [Parameter(
            Mandatory = true,
            ParameterSetName = "Schedule",
            Position = 0,
            ValueFromPipeline = true)]
        public Schedule Schedule { get; set; }
        
        [Parameter]
        public JobStatus Status { get; set; }
        
        [Parameter]
        public OrderDirection OrderDirection { get;  set; }

        [Parameter]
        [ValidateSet("Id", "StartTime", "EndTime")]
        public string OrderBy { get; set; } = "Id";

        [Parameter]
        public bool HideChildren { get; set; }
        
        /// <summary>
        /// These Hide switches belong only to the list-style sets, so they cannot be combined with
        /// a lookup by Id or RunId.
        /// </summary>
        [Parameter(ParameterSetName = "All")]
        [Parameter(ParameterSetName = "Identity")]
        [Parameter(ParameterSetName = "Script")]
        [Parameter(ParameterSetName = "Schedule")]
        public bool HideScheduled { get; set; }

        [Parameter(ParameterSetName = "All")]
        [Parameter(ParameterSetName = "Identity")]
        [Parameter(ParameterSetName = "Script")]
        [Parameter(ParameterSetName = "Schedule")]
        public bool HideTriggered { get; set; }

        [Parameter(ParameterSetName = "All")]
        [Parameter(ParameterSetName = "Identity")]
        [Parameter(ParameterSetName = "Script")]
        [Parameter(ParameterSetName = "Schedule")]
        public bool HideArchived { get; set; }

        /// <summary>
        /// Handles one pipeline input for the Identity, Script and Schedule sets; the remaining
        /// sets are left to EndProcessing so they run once per invocation instead of once per
        /// record.
        /// </summary>
        protected override void ProcessRecord()
        {
            if (ParameterSetName == "All" || ParameterSetName == "Id" || ParameterSetName == "RunId")
            {
                return;                
            }

            var vm = new JobPagedViewModel();

            // Status is copied only when the caller bound it, so an omitted -Status leaves the
            // view model's status untouched instead of filtering by the enum's default value.
            if (MyInvocation.BoundParameters.ContainsKey("Status"))
            {
                vm.Status = Status;
            }

            vm.Trigger = !HideTriggered;
            
            vm.OrderBy = OrderBy;
            vm.OrderDirection = OrderDirection;
            // Paging maps straight onto the request: for example -Skip 20 -First 10 gives Skip 20
            // and Take 10.
            vm.Skip = (int)PagingParameters.Skip;
            vm.Take = (int)PagingParameters.First;
            vm.Scheduled = !HideScheduled;
            vm.Child = !HideChildren;
            vm.Archived = !HideArchived;
            
            var service = GetService<IJobDataService>();

            JobPagedViewModel result;
            if (ParameterSetName == "Identity")
            {
                vm.Identity = Identity.Name;
                result = service.GetJobs(vm).ToResult();
            }
            else if (ParameterSetName == "Script")
            {
                vm.Script = Script.FullPath;
                result = service.GetJobs(vm).ToResult();
            }
            else if (ParameterSetName == "Schedule")
            {
                // A nameless schedule cannot be matched by ScheduleName; ThrowTerminatingError
                // stops the command, so the assignment below never runs with a blank name.
                if (string.IsNullOrWhiteSpace(Schedule.Name))
                {
                    ThrowTerminatingError(new ErrorRecord(new ArgumentException("Schedule must have a name.", nameof(Schedule)), "ScheduleInvalid", ErrorCategory.InvalidArgument, Schedule));
                }

                vm.ScheduleName = Schedule.Name;
                result = service.GetJobs(vm).ToResult();
            }
            else
            {
                // Not reached for the sets that get here, but this branch keeps result definitely
                // assigned for the code below.
                return;
            }
            
            // The total count is written before the page items and only when the service reported
            // a total; accuracy 1 marks it as exact.
            if (PagingParameters.IncludeTotalCount)
            {
                if (result.Total.HasValue)
                {
                    WriteObject(PagingParameters.NewTotalCount((ulong) result.Total.Value, 1));
                }
            }          
            
            WriteObject(result.Page, true);
        }

        /// <summary>
        /// Runs once after all input: builds the paged list for the All set, or fetches a single
        /// job for Id and RunId and adds its children and its parent.
        /// </summary>
        protected override void EndProcessing()
        {
            var vm = new JobPagedViewModel();
            var service = GetService<IJobDataService>();

            if (ParameterSetName == "All")
            {
                if (MyInvocation.BoundParameters.ContainsKey("Status"))
                {
                    vm.Status = Status;
                }

                vm.Trigger = !HideTriggered;
                vm.Child = !HideChildren;
                vm.OrderBy = OrderBy;
                vm.OrderDirection = OrderDirection;
                vm.Skip = (int)PagingParameters.Skip;
                vm.Take = (int)PagingParameters.First;
                vm.Scheduled = !HideScheduled;
                
                var result = service.GetJobs(vm).ToResult();
            
                if (PagingParameters.IncludeTotalCount)
                {
                    if (result.Total.HasValue)
                    {
                        WriteObject(PagingParameters.NewTotalCount((ulong) result.Total.Value, 1));
                    }
                }          
            
                WriteObject(result.Page, true);
            }
            else if (ParameterSetName == "Id")
            {
                var job = service.GetJob(Id).ToResult(true);
                // Children are loaded unless -HideChildren is set, then attached to the job before
                // it is written.
                if (!HideChildren)
                {
                    job.Children = service.GetChildJobs(Id).ToResult();
                }

                // A job with a ParentJobId gets its parent fetched by that id and attached as
                // ParentJob.
                if (job.ParentJobId.HasValue)
                {
                    var parent = service.GetJob(job.ParentJobId.Value).ToResult();
                    job.ParentJob = parent;
                }
                
                WriteObject(job, true);
            }
            else if (ParameterSetName == "RunId")
            {
                var job = service.GetJob(RunId).ToResult(true);
                if (!HideChildren)
                {
                    // Child jobs are looked up by the numeric Id of the job just fetched, since
                    // the caller supplied only its RunId.
                    job.Children = service.GetChildJobs(job.Id).ToResult();
                }
                
                if (job.ParentJobId.HasValue)
                {
                    var parent = service.GetJob(job.ParentJobId.Value).ToResult();
                    job.ParentJob = parent;
                }
                
                WriteObject(job, true);
            }
        }
    }
}
