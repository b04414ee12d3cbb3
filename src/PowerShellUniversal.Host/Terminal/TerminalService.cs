/*
 * Runs terminal commands through PowerShell and returns their output as one string, with this
 * object acting as the PowerShell host. ExecuteCommandAsync creates a runspace from the
 * environment configuration on first use and keeps it for later calls. Each command is piped
 * through Out-String, and error records are prefixed with [ERROR]. PushRunspace and PopRunspace
 * set and clear an override runspace, which the Runspace property returns ahead of the created
 * one. Dispose releases only the runspace created here.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading.Tasks;
using UniversalAutomation.Host;

namespace PowerShellUniversal.Host.Terminal
{
    public class TerminalService : PSHost, IHostSupportsInteractiveSession, ITerminalService, IDisposable
    {
        /// <summary>
        /// Created on the first ExecuteCommandAsync call, reused by later commands, and disposed by
        /// Dispose.
        /// </summary>
        private Runspace? _runspace;
        /// <summary>
        /// While set, the Runspace property returns this instead of _runspace, so commands run
        /// here.
        /// </summary>
        private Runspace? _pushedRunspace;
        private readonly EnvironmentConfig _environment;
        private bool disposedValue;
        private readonly IClient _universalClient;

        public bool IsRunspacePushed => _pushedRunspace != null;
        public Runspace Runspace => _pushedRunspace ?? _runspace;

        public override CultureInfo CurrentCulture
        {
            get { return CultureInfo.CurrentCulture; }
        }

        public override CultureInfo CurrentUICulture
        {
            get { return CultureInfo.CurrentUICulture; }
        }

        public override Guid InstanceId { get; } = Guid.NewGuid();

        public override string Name
        {
            get { return "PSU Terminal"; }
        }

        public override PSHostUserInterface? UI
        {
            get { return null;  }
        }

        public override Version Version
        {
            get { return new Version(1, 0); }
        }

        public TerminalService(EnvironmentConfig environment, IClient universalClient)
        {
            _environment = environment;
            _universalClient = universalClient;
        }

        public async Task<string> ExecuteCommandAsync(string command)
        {
            // Matched case-insensitively, so both "Exit" and "[Environment]::Exit(0)" return an
            // empty string without running anything.
            if (command.ToLower().Contains("exit(") || command.EqualsIgnoreCase("exit"))
            {
                return string.Empty;
            }

            await Task.CompletedTask;

            try
            {
                if (_runspace == null)
                {
                    var iss = UniversalAutomation.Host.EnvironmentConfigService.CreateSessionState(_environment);
                    // Passing this as the host makes the runspace report this PSHost, with its
                    // name and version, to scripts.
                    var runspace = RunspaceFactory.CreateRunspace(this, iss);
                    try
                    {
                        runspace.Open();
                    }
                    catch
                    {
                        // The field stays null after a failed open, so the next call tries to
                        // create the runspace again.
                        runspace.Dispose();
                        throw;
                    }
                    _runspace = runspace;
                }

                var output = new StringBuilder();
                using var ps = PowerShell.Create();
                ps.Runspace = Runspace;
                ps.AddScript(command);
                // Out-String merges all pipeline output into one string, so Invoke<string> yields
                // a single element, which First takes.
                ps.AddCommand("Out-String");

                ps.Streams.Progress.DataAdded += (sender, args) =>
                {
                    var progress = (sender as PSDataCollection<ProgressRecord>)[args.Index];
                };

                // Error records are appended as they arrive, so they come before the script's
                // normal output in the returned text.
                ps.Streams.Error.DataAdded += (sender, args) =>
                {
                    var psError = (sender as PSDataCollection<ErrorRecord>)[args.Index];
                    output.AppendLine($"[ERROR] {psError}");
                };
                var results = ps.Invoke<string>().First();
                output.Append(results);

                // Line endings are normalized to CRLF, which leaves the text unchanged where the
                // platform newline is already CRLF.
                return output.ToString().Replace(System.Environment.NewLine, "\r\n");
            }
            catch (Exception exc)
            {
                // Any exception, including a failure to open the runspace, comes back as text
                // instead of being thrown.
                return $"[ERROR] {exc.Message}";
            }
        }

        public string[] RequestCompletion(string script, int offset)
        {
            using (var powershellInstance = PowerShell.Create())
            {
                powershellInstance.Runspace = _runspace;
                CommandCompletion.CompleteInput(script, offset, new Hashtable(), powershellInstance);
            }

            return null;
        }
        protected virtual void Dispose(bool disposing)
        {
            // This flag makes a repeated Dispose call do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // A pushed runspace is not disposed here.
                    _runspace?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public void PopRunspace()
        {
            _pushedRunspace = null;
        }

        /// <summary>
        /// This replaces any earlier pushed runspace rather than stacking it, so a single
        /// PopRunspace always returns to _runspace.
        /// </summary>
        public void PushRunspace(Runspace runspace)
        {
            _pushedRunspace = runspace;
        }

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
    }
}
