/*
 * Fetches a job's output records from the job data service and writes them to the pipeline, either
 * as whole output objects or as their message text. The job is identified by a piped job object, a
 * RunId or a numeric JobId; every branch builds a JobIdRequest with Take set to Limit and writes
 * the results the same way.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using Job = PowerShellUniversal.Job;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUJobOutput")]
    public class GetJobOutputCommand : GrpcCommand
    {
        [Parameter(
            Mandatory = true,
            ParameterSetName = "ById")]
        public long JobId { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = "ByRunId")]
        public System.Guid RunId { get; set; }
        
        [Parameter(
            Mandatory = true,
            ParameterSetName = "ByObject",
            ValueFromPipeline = true)]
        public Job Job { get; set; }
        
        /// <summary>
        /// Caps how many output records are requested; defaults to 1000 and is sent as Take.
        /// </summary>
        [Parameter]
        public int Limit { get; set; } = 1000;

        /// <summary>
        /// When present, whole output records are written; otherwise only each record's Message.
        /// </summary>
        [Parameter]
        public SwitchParameter AsObject { get; set; }

        protected override void ProcessRecord()
        {
            var jobService = GetService<IJobDataService>();
            if (ParameterSetName == "ByObject")
            {
                var request = new JobIdRequest
                {
                    Id = Job.Id,
                    Take = Limit
                };

                // The result is turned into an array with ToArray before the loop, then each
                // record is written one at a time.
                foreach (var output in jobService.GetJobOutput(request).ToResult().ToArray())
                {
                    if (AsObject)
                    {
                        WriteObject(output);
                    }
                    else
                    {
                        WriteObject(output.Message);
                    }
                }
            }
            else if (ParameterSetName == "ByRunId")
            {
                // A RunId request sets RunId rather than Id.
                var request = new JobIdRequest
                {
                    RunId = RunId,
                    Take = Limit
                };

                foreach (var output in jobService.GetJobOutput(request).ToResult().ToArray())
                {
                    if (AsObject)
                    {
                        WriteObject(output);
                    }
                    else
                    {
                        WriteObject(output.Message);
                    }
                }
            }
            else
            {
                // ById set: the numeric JobId fills Id.
                var request = new JobIdRequest
                {
                    Id = JobId,
                    Take = Limit
                };

                foreach (var output in jobService.GetJobOutput(request).ToResult().ToArray())
                {
                    if (AsObject)
                    {
                        WriteObject(output);
                    }
                    else
                    {
                        WriteObject(output.Message);
                    }
                }
            }
        }
    }
}
