using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// The protocol of a job whose runspace is driven from inside the server (remoting and remote
    /// agents): host output and prompts go straight to the job's agent, with no gRPC hop.
    /// </summary>
    public class IntegratedProtocol : IProtocol
    {
        private readonly IJobAgent _jobAgent;

        public IntegratedProtocol(IJobAgent jobAgent)
        {
            _jobAgent = jobAgent;
        }

        public IJobAgent JobAgent => _jobAgent;

        public Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            var field = descriptions.First();
            var response = _jobAgent.RequestFeedback(new JobFeedbackRequest { Message = field.Name, Secure = field.ParameterTypeName == "SecureString" });
            if (response?.Cancel == true)
            {
                throw new UniversalHost.JobCancelledException();
            }

            object value = field.ParameterTypeName == "SecureString" ? response?.Response?.ToSecureString() : response?.Response;
            return new Dictionary<string, PSObject> { { field.Name, PSObject.AsPSObject(value) } };
        }

        public int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            return -1;
        }

        public PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            return null;
        }

        public PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            return null;
        }

        public string ReadLine()
        {
            var result = _jobAgent.RequestFeedback(new JobFeedbackRequest { Message = "Read-Host" });
            if (result?.Cancel ?? false)
            {
                throw new UniversalHost.JobCancelledException();
            }

            return result?.Response ?? string.Empty;
        }

        public SecureString ReadLineAsSecureString()
        {
            var result = _jobAgent.RequestFeedback(new JobFeedbackRequest { Message = "Read-Host", Secure = true });
            if (result?.Cancel ?? false)
            {
                throw new UniversalHost.JobCancelledException();
            }

            return result?.Response?.ToSecureString();
        }

        public void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => Write(value);

        public void Write(string value) => _jobAgent.Write(new JobWriteHost { Message = value, Type = JobOutputType.Output });

        public void WriteDebugLine(string message) => _jobAgent.Write(new JobWriteHost { Message = message, Type = JobOutputType.Debug, NewLine = true });

        public void WriteErrorLine(string value) => _jobAgent.Write(new JobWriteHost { Message = value, Type = JobOutputType.Error, NewLine = true });

        public void WriteError(JobError error) => _jobAgent.WriteError(error);

        public void WriteLine(string value) => _jobAgent.Write(new JobWriteHost { Message = value, Type = JobOutputType.Output, NewLine = true });

        public void WriteProgress(long sourceId, ProgressRecord record)
        {
            _jobAgent.ReportProgress(new JobProgress
            {
                Activity = record.Activity,
                CurrentOperation = record.CurrentOperation,
                PercentComplete = record.PercentComplete,
                SecondsRemaining = record.SecondsRemaining,
                StatusDescription = record.StatusDescription
            });
        }

        public void WriteVerboseLine(string message) => _jobAgent.Write(new JobWriteHost { Message = message, Type = JobOutputType.Verbose, NewLine = true });

        public void WriteWarningLine(string message) => _jobAgent.Write(new JobWriteHost { Message = message, Type = JobOutputType.Warning, NewLine = true });
    }
}
