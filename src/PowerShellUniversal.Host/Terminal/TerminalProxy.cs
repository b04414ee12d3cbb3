/*
 * Hosts an interactive PowerShell terminal: one runspace is built from the environment's session
 * state on first use, then submitted commands and tab-completion requests run against it. Command
 * output comes back as a single string, with errors coloured red through ANSI escapes. One
 * single-permit semaphore serializes command execution, completion and history reads, so only one
 * pipeline touches the runspace and the history lists at a time. A pushed runspace, when set,
 * replaces the base runspace for command execution, but completion always uses the base runspace.
 * Most PSHost members are empty or return fixed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PowerShellUniversal;
using UniversalAutomation.Host;

namespace PowerShellUniversal.Host.Terminal
{
    public class TerminalProxy : PSHost, IHostSupportsInteractiveSession, ITerminalProxy, IDisposable
    {
        private readonly EnvironmentConfig environment;
        private Runspace _runspace;
        private Runspace? _pushedRunspace;
        /// <summary>
        /// Holds each recorded command followed by its rendered output, so entries alternate
        /// command, output; _commandHistory keeps the commands alone.
        /// </summary>
        private readonly List<string> _history;
        private readonly List<string> _commandHistory;
        /// <summary>
        /// Initial and maximum count of 1, so it acts as an async mutex around every runspace and
        /// history access.
        /// </summary>
        private readonly SemaphoreSlim _invocationLock;
        private readonly PSObject _privateData;

        public TerminalProxy(EnvironmentConfig environment, IClient universalClient)
        {
            this.environment = environment;
            _history = new List<string>();
            _commandHistory = new List<string>();
            _invocationLock = new SemaphoreSlim(1, 1);
            // Exposed to scripts through the host's PrivateData, wrapping the client together with
            // two null arguments.
            _privateData = PSObject.AsPSObject(new PSUExecutionContext(universalClient, null, null));
            InstanceId = Guid.NewGuid();
        }

        public bool IsRunspacePushed => _pushedRunspace != null;

        public Runspace Runspace => _pushedRunspace ?? _runspace;

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;

        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

        public override Guid InstanceId { get; }

        public override string Name => "PSU Terminal";

        public override PSHostUserInterface UI => null!;

        public override Version Version => PowerShellUniversalHostVersion.Current;

        public override PSObject PrivateData => _privateData;

        public async Task StartAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns the command's output as text. Failures are returned as red error text rather
        /// than thrown, so callers always get a string.
        /// </summary>
        public async Task<string> ExecuteCommandAsync(string command, string? securityContext = null, bool recordHistory = true)
        {
            // The match is case-insensitive, so "Exit" returns empty, as does any text containing
            // "exit(", such as "[Environment]::Exit(0)", which lowercases to include it; nothing
            // is run or recorded.
            if (command.ToLower().Contains("exit(") || command.EqualsIgnoreCase("exit"))
                return string.Empty;

            // Taken before EnsureRunspace so two first calls cannot both create a runspace.
            await _invocationLock.WaitAsync().ConfigureAwait(false);

            try
            {
                EnsureRunspace();
                
                var output = new System.Text.StringBuilder();

                using (var ps = PowerShell.Create())
                {
                    // Blank or whitespace-only commands are run but not added to either history.
                    if (recordHistory && !string.IsNullOrWhiteSpace(command))
                    {
                        _history.Add(command);
                        _commandHistory.Add(command);
                    }

                    // Goes through the Runspace property, so a pushed runspace takes over here.
                    ps.Runspace = Runspace;

                    // Runs Set-Variable as its own invocation and then clears the commands, so it
                    // is not piped into the user's script.
                    if (securityContext != null)
                    {
                        ps.AddCommand("Set-Variable")
                        .AddParameter("Name", "SecurityContext")
                        .AddParameter("Value", securityContext);
                        ps.Invoke();
                        ps.Commands.Clear();
                    }

                    ps.AddScript(command);
                    // Out-String turns the whole pipeline output into one string, which is why
                    // only the first result is taken below.
                    ps.AddCommand("Out-String");

                    ps.Streams.Progress.DataAdded += (sender, args) => {
                        var progress = ((PSDataCollection<ProgressRecord>)sender)[args.Index];
                    };

                    // Error records are appended as they arrive, so they appear before the normal
                    // output in the returned text.
                    ps.Streams.Error.DataAdded += (sender, args) => {
                        var error = ((PSDataCollection<ErrorRecord>)sender)[args.Index];
                        output.AppendLine($"\x1b[31m[ERROR] {error}\x1b[0m");
                    };

                    var line = ps.Invoke<string>()
                            .First();

                    output.Append(line);

                    // Converts platform newlines to CRLF for the terminal; on Linux "a\nb" becomes
                    // "a\r\nb", while on Windows the text is unchanged.
                    var test = output.ToString().Replace(System.Environment.NewLine, "\r\n");

                    // Added after the command entry, keeping the command-then-output pairing in
                    // _history.
                    if (recordHistory && !string.IsNullOrWhiteSpace(command))
                    {
                        _history.Add(test);
                    }

                    return test;
                }
            } 
            catch (Exception e)
            {
                // Only the message is returned. A command recorded earlier in this call stays in
                // history without an output entry.
                return $"\x1b[31m[ERROR] {e.Message}\x1b[0m";
            }
            finally
            {
                _invocationLock.Release();
            }
        }

        /// <summary>
        /// Must be called while holding _invocationLock. It creates the runspace only once and
        /// reuses it afterwards.
        /// </summary>
        private void EnsureRunspace()
        {
            if (_runspace != null)
                return;

            var state = EnvironmentConfigService.CreateSessionState(environment, null);
            // Passing this proxy as the host makes it the runspace's $Host, so PrivateData reaches
            // scripts.
            var runspace = RunspaceFactory.CreateRunspace(this, state);
            runspace.Name = "Terminal";
            runspace.Open();
            _runspace = runspace;

            using (var ps = PowerShell.Create())
            {
                ps.Runspace = _runspace;
                // On PowerShell 7 and later, output is forced to ANSI rendering with an
                // xterm-256color terminal, so colours survive Out-String.
                ps.AddScript("if ($PSVersionTable.PSVersion.Major -ge 7) {" +
                             "   $PSStyle.OutputRendering = 'Ansi';" +
                             "   $env:TERM = 'xterm-256color' }");
                ps.Invoke();
            }
        }

        /// <summary>
        /// Returns the span of the command to replace and the candidate texts. Unlike
        /// ExecuteCommandAsync, errors are thrown to the caller after the lock is released.
        /// </summary>
        public async Task<TerminalCompletion> CompleteCommandAsync(string command, int cursorPosition, string? securityContext = null)
        {
            // A cursor equal to command.Length is allowed, meaning the end of the line.
            if (cursorPosition < 0 || cursorPosition > command.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(cursorPosition));
            }

            await _invocationLock.WaitAsync().ConfigureAwait(false);

            try
            {
                EnsureRunspace();

                using (var ps = PowerShell.Create())
                {
                    // Uses the base runspace directly, so a pushed runspace is ignored for
                    // completion.
                    ps.Runspace = _runspace;

                    if (securityContext != null)
                    {
                        ps.AddCommand("Set-Variable")
                        .AddParameter("Name", "SecurityContext")
                        .AddParameter("Value", securityContext);
                        ps.Invoke();
                        ps.Commands.Clear();
                    }

                    ps.AddCommand("TabExpansion2")
                    .AddParameter("InputScript", command)
                    .AddParameter("CursorColumn", cursorPosition);

                    var result = ps.Invoke<CommandCompletion>().FirstOrDefault();

                    // Any error from TabExpansion2 becomes one exception whose message joins all
                    // error records.
                    if (ps.HadErrors)
                    {
                        throw new InvalidOperationException(string.Join(System.Environment.NewLine, ps.Streams.Error));
                    }

                    if (result == null)
                    {
                        return new TerminalCompletion();
                    }

                    var replacementIndex = result.ReplacementIndex;
                    var replacementLength = result.ReplacementLength;

                    // The replaced span must lie inside the command. For "Get-Ch" (length 6),
                    // index 0 with length 6 passes, but index 4 with length 3 fails, because 3 > 6
                    // - 4.
                    if (replacementIndex < 0 || replacementLength < 0 ||
                    replacementIndex > command.Length || replacementLength > command.Length - replacementIndex)
                    {
                        throw new InvalidOperationException("PowerShell returned an invalid completion range.");
                    }

                    return new TerminalCompletion
                    {
                        ReplacementIndex = replacementIndex,
                        ReplacementLength = replacementLength,
                        Candidates = result.CompletionMatches.Select(m => m.CompletionText).ToList()
                    };
                }
            }
            finally
            {
                _invocationLock.Release();
            }
        }

        public async Task<IEnumerable<string>> GetHistory()
        {
            await _invocationLock.WaitAsync().ConfigureAwait(false);

            try
            {
                // Returns a copy, so later additions do not change what the caller holds.
                return _history.ToArray();
            } 
            finally
            {
                _invocationLock.Release();
            }
        }

        public async Task<IEnumerable<string>> GetCommandHistoryAsync()
        {
            await _invocationLock.WaitAsync().ConfigureAwait(false);

            try
            {
                return _commandHistory.ToArray();
            }
            finally
            {
                _invocationLock.Release();
            }
        }

        /// <summary>
        /// Only clears the reference, without taking the lock or disposing the pushed runspace, so
        /// its owner keeps responsibility for it.
        /// </summary>
        public void PopRunspace()
        {
            _pushedRunspace = null;
        }

        /// <summary>
        /// Replaces any earlier pushed runspace without disposing it. Later executions target this
        /// runspace.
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

        /// <summary>
        /// Disposes both the base runspace and any pushed runspace still set.
        /// </summary>
        public void Dispose()
        {
            _runspace?.Dispose();
            _pushedRunspace?.Dispose();
        }
    }
}
