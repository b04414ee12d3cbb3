using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using PowerShellUniversal;
using PowerShellUniversal.Services;

namespace UniversalAutomation
{
    /// <summary>
    /// Starts a job for a script (by id, by name or piped), with the script's parameters as dynamic
    /// parameters; -Wait runs Wait-PSUJob on it, which writes the job's pipeline output.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "PSUScript", DefaultParameterSetName = "Name")]
    [Alias("Invoke-UAScript")]
    public class InvokeScriptCommand : GrpcCommand, IDynamicParameters
    {
        private static readonly string[] _knownParameters = typeof(InvokeScriptCommand).GetProperties().Where(m => m.IsDefined(typeof(ParameterAttribute), true)).Select(m => m.Name).ToArray();

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Script")]
        public Script Script { get; set; }

        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Id")]
        public long Id { get; set; }

        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Name")]
        public string Name { get; set; }

        [Parameter]
        [Alias("PowerShellVersion")]
        public string Environment { get; set; }

        [Parameter]
        public string Notes { get; set; }

        [Parameter]
        [Alias("ComputerGroup")]
        public string Computer { get; set; }

        [Parameter]
        public SwitchParameter Wait { get; set; }

        [Parameter]
        public int WaitTimeout { get; set; }

        [Parameter]
        public SwitchParameter Silent { get; set; }

        private Script Target => Script ?? (ParameterSetName == "Id" ? new Script { Id = Id } : new Script { FullPath = Name, Name = Name });

        public object GetDynamicParameters()
        {
            if (Script == null && Id == 0 && Name == null)
                return null;

            try
            {
                var parameters = GetScriptDynamicParameters(Target);
                foreach (var key in parameters.Keys.Where(m => _knownParameters.Contains(m, StringComparer.OrdinalIgnoreCase)).ToArray())
                {
                    parameters.Remove(key);
                }

                return parameters;
            }
            catch
            {
                WriteWarning("Failed to look up dynamic parameters.");
            }

            return null;
        }

        protected override void ProcessRecord()
        {
            var request = new InvokeScriptRequest
            {
                ScriptId = Target.Id,
                ScriptFullPath = Target.Id == 0 ? Target.FullPath : null,
                ParentJobId = GetVariableValue("UAJobId") is long parentJobId ? parentJobId : long.TryParse(GetVariableValue("UAJobId") as string, out parentJobId) ? parentJobId : -1,
                LineNumber = MyInvocation.ScriptLineNumber,
                Environment = Environment,
                Notes = Notes,
                Computer = Computer,
                Source = GetVariableValue(UniversalDashboard.Constants.JobSourceVariable) as JobSource? ?? JobSource.Automatic
            };

            foreach (var parameter in MyInvocation.BoundParameters.Where(m => !_knownParameters.Contains(m.Key, StringComparer.OrdinalIgnoreCase) && !CommonParameters.Contains(m.Key) && !OptionalCommonParameters.Contains(m.Key)))
            {
                var value = parameter.Value is SwitchParameter switchParameter ? switchParameter.ToBool() : parameter.Value;
                request.JobParameters.Add(new JobParameter
                {
                    Name = parameter.Key,
                    Type = value?.GetType().FullName,
                    Value = PSSerializer.Serialize(value)
                });
            }

            var result = GetService<IJobInvokerServiceGrpc>().InvokeScript(request).ToResult();
            if (result.ResultType != ResponseType.Success)
            {
                throw new Exception($"Failed to execute script. {result.ResultType} {result.Message}".TrimEnd());
            }

            var jobRequest = result.JobId > 0 || !result.RunId.HasValue ? new JobIdRequest { Id = result.JobId } : new JobIdRequest { RunId = result.RunId.Value };
            if (Wait)
            {
                var job = jobRequest.Id > 0 ? $"-JobId {jobRequest.Id}" : $"-JobRunId '{jobRequest.RunId}'";
                var suffix = (WaitTimeout > 0 ? $" -Timeout {WaitTimeout}" : string.Empty) + (Silent ? " -Silent" : string.Empty) + (Integrated ? " -Integrated" : string.Empty)
                    + (ComputerName != null ? $" -ComputerName '{CodeGeneration.EscapeSingleQuotedStringContent(ComputerName)}'" : string.Empty)
                    + (AppToken != null ? $" -AppToken '{CodeGeneration.EscapeSingleQuotedStringContent(AppToken)}'" : string.Empty);
                WriteObject(InvokeCommand.InvokeScript($"Wait-PSUJob {job}{suffix}"), true);
            }
            else
            {
                WriteObject(GetService<IJobDataService>().GetJob(jobRequest).ToResult());
            }
        }
    }
}
