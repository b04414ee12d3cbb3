/*
 * Host I/O contract for a running PowerShell job: prompting, reading input, colored and plain
 * writes, debug, verbose, warning and error lines, and progress records, each as one method.
 * JobAgent exposes the agent tied to that host.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Security;
using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    public interface IProtocol
    {
        /// <summary>
        /// As with the PowerShell host UI, the returned dictionary is keyed by the field names in
        /// descriptions.
        /// </summary>
        Dictionary<string, PSObject> Prompt(string caption, string message, System.Collections.ObjectModel.Collection<System.Management.Automation.Host.FieldDescription> descriptions);

        /// <summary>
        /// The result is an index into choices; defaultChoice is an index into the same collection.
        /// </summary>
        int PromptForChoice(string caption, string message, System.Collections.ObjectModel.Collection<System.Management.Automation.Host.ChoiceDescription> choices, int defaultChoice);

        /// <summary>
        /// The allowed credential types and UI options narrow what the prompt may accept.
        /// </summary>
        PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options);

        PSCredential PromptForCredential(string caption, string message, string userName, string targetName);

        string ReadLine();

        SecureString ReadLineAsSecureString();

        void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value);

        void Write(string value);

        void WriteDebugLine(string message);

        void WriteErrorLine(string value);

        /// <summary>
        /// Takes a structured JobError rather than a text line like WriteErrorLine.
        /// </summary>
        void WriteError(JobError error);

        void WriteLine(string value);

        /// <summary>
        /// sourceId tells which source a progress record belongs to, so updates from different
        /// sources stay apart.
        /// </summary>
        void WriteProgress(long sourceId, ProgressRecord record);

        void WriteVerboseLine(string message);

        void WriteWarningLine(string message);

        IJobAgent JobAgent { get; }
    }
}
