/*
 * Forwards a PowerShell error record to the current job's agent, sending its text and script stack
 * trace, and fails when run outside a job.
 */
using PowerShellUniversal;
using Serilog;
using System;
using System.Management.Automation;
using System.Security;

namespace UniversalAutomation
{

    [Cmdlet(VerbsCommunications.Write, "PSUError")]
    public class WriteErrorCommand : PSCmdlet
    {

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0)]
        public ErrorRecord ErrorRecord { get; set; }


        protected override void ProcessRecord()
        {

            // The JobAgent variable is tried first, with GrpcServices as the fallback lookup; the
            // cmdlet throws if both yield nothing.
            var jobAgent = GetVariableValue("JobAgent") as IJobAgent;

            if( jobAgent == null)
            {
                jobAgent = GrpcServices.GetJobAgent(Host, SessionState);
            }

            if(jobAgent == null)
            {
                throw new Exception("This cmdlet is only supported in jobs");
            }

            jobAgent.WriteError(new JobError
            {
                Message = ErrorRecord.ToString(),
                StackTrace = ErrorRecord.ScriptStackTrace
            });
        }
    }
}
