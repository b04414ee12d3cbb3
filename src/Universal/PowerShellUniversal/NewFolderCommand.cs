/*
 * Builds a health check result from a message and level and writes it to the pipeline, without
 * calling any service.
 */
using System.Management.Automation;

namespace PowerShellUniversal
{
    [Cmdlet(VerbsCommon.New, "PSUHealthCheckResult")]
    public class NewFolderCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Message { get; set; }
        /// <summary>
        /// When omitted, Level keeps the enum's default value.
        /// </summary>
        [Parameter()]
        public HealthCheckLevel Level { get; set; }

        protected override void ProcessRecord()
        {
            var check = new HealthCheck { Message = Message, Status = Level };
            WriteObject(check);
        }
    }
}
