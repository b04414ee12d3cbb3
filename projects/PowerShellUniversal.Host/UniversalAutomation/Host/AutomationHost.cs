using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using PowerShellUniversal;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// The PowerShell host of a job: everything a script writes to the host, and every prompt it
    /// makes, goes through the protocol to the server. Its private data is the execution context
    /// the Universal cmdlets read (the client and the job's agent).
    /// </summary>
    public class AutomationHost : PSHost
    {
        private readonly AutomationHostUserInterface _ui;
        private readonly PSObject _privateData;

        public AutomationHost(IProtocol protocol, IClient universalClient)
        {
            _ui = new AutomationHostUserInterface(protocol);
            // The agent is read on each use: a persistent protocol hands out the agent of the job
            // running in the calling flow.
            _privateData = PSObject.AsPSObject(new PSUExecutionContext(universalClient, null, () => protocol.JobAgent));
        }

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

        public override Guid InstanceId { get; } = Guid.NewGuid();

        public override string Name => "PowerShell Universal";

        public override PSHostUserInterface UI => _ui;

        public override Version Version => PowerShellUniversalHostVersion.Current;

        public override PSObject PrivateData => _privateData;

        public override void EnterNestedPrompt()
        {
        }

        public override void ExitNestedPrompt()
        {
        }

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }

        public override void SetShouldExit(int exitCode)
        {
        }

        private sealed class AutomationHostUserInterface : PSHostUserInterface
        {
            private readonly IProtocol _protocol;

            public AutomationHostUserInterface(IProtocol protocol)
            {
                _protocol = protocol;
            }

            public override PSHostRawUserInterface RawUI { get; } = new AutomationHostRawUserInterface();

            public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions) => _protocol.Prompt(caption, message, descriptions);

            public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice) => _protocol.PromptForChoice(caption, message, choices, defaultChoice);

            public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName) => _protocol.PromptForCredential(caption, message, userName, targetName);

            public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options) => _protocol.PromptForCredential(caption, message, userName, targetName, allowedCredentialTypes, options);

            public override string ReadLine() => _protocol.ReadLine();

            public override SecureString ReadLineAsSecureString() => _protocol.ReadLineAsSecureString();

            public override void Write(string value) => _protocol.Write(value);

            public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => _protocol.Write(foregroundColor, backgroundColor, value);

            public override void WriteLine(string value) => _protocol.WriteLine(value);

            public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => _protocol.WriteLine(value);

            public override void WriteDebugLine(string message) => _protocol.WriteDebugLine(message);

            public override void WriteErrorLine(string value) => _protocol.WriteErrorLine(value);

            public override void WriteVerboseLine(string message) => _protocol.WriteVerboseLine(message);

            public override void WriteWarningLine(string message) => _protocol.WriteWarningLine(message);

            public override void WriteProgress(long sourceId, ProgressRecord record) => _protocol.WriteProgress(sourceId, record);
        }

        /// <summary>
        /// A fixed-size console: there is no terminal behind a job, but formatting asks for a width.
        /// </summary>
        private sealed class AutomationHostRawUserInterface : PSHostRawUserInterface
        {
            public override ConsoleColor BackgroundColor { get; set; } = ConsoleColor.Black;
            public override ConsoleColor ForegroundColor { get; set; } = ConsoleColor.White;
            public override Size BufferSize { get; set; } = new Size(120, 9999);
            public override Coordinates CursorPosition { get; set; }
            public override int CursorSize { get; set; }
            public override Coordinates WindowPosition { get; set; }
            public override Size WindowSize { get; set; } = new Size(120, 50);
            public override Size MaxPhysicalWindowSize => new Size(120, 50);
            public override Size MaxWindowSize => new Size(120, 50);
            public override bool KeyAvailable => false;
            public override string WindowTitle { get; set; } = string.Empty;

            public override void FlushInputBuffer()
            {
            }

            public override BufferCell[,] GetBufferContents(Rectangle rectangle) => new BufferCell[0, 0];

            public override KeyInfo ReadKey(ReadKeyOptions options) => throw new NotSupportedException("A job has no console to read keys from.");

            public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
            {
            }

            public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
            {
            }

            public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
            {
            }
        }
    }
}
