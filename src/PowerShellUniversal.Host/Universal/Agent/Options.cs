using CommandLine;

namespace Universal.Agent
{
    /// <summary>
    /// Command-line switches; the mode flags are checked in a fixed order by App, not made mutually
    /// exclusive.
    /// </summary>
    public class Options
    {
        [Option("api", Required = false, HelpText = "Run agent as an API server.")]
        public bool Api { get; set; }

        [Option("dashboard", Required = false, HelpText = "Run agent as a dashboard server.")]
        public bool Dashboard { get; set; }

        [Option("job", Required = false, HelpText = "Run agent as a job.")]
        public bool Job { get; set; }

        [Option("security", Required = false, HelpText = "Run agent as a security server.")]
        public bool Security { get; set; }

        [Option("terminal", Required = false, HelpText = "Run agent as a terminal.")]
        public bool Terminal { get; set; }

        [Option("module", Required = false, HelpText = "Runs module discovery.")]
        public bool Module { get; set; }

        [Option("test", Required = false, HelpText = "Runs test scripts.")]
        public bool Test { get; set; }

        /// <summary>
        /// Used only by module discovery.
        /// </summary>
        [Option("environment", Required = false)]
        public string Environment { get; set; }

        /// <summary>
        /// Left at 0 when not supplied, since ints have no unset state here.
        /// </summary>
        [Option('p', "parentProcess", Required = false, HelpText = "Parent process that started this process.")]
        public int ParentProcess { get; set; }

        [Option("port", Required = false, HelpText = "Port of the dashboard proxy.")]
        public int Port { get; set; }

        /// <summary>
        /// Used instead of Port when the test mode is selected.
        /// </summary>
        [Option("testPort", Required = false, HelpText = "Port of the test service.")]
        public int TestPort { get; set; }

        [Option("clientPort", Required = false, HelpText = "Port of the client service.")]
        public int ClientPort { get; set; }

      
        /// <summary>
        /// Parsed but not read by App; a bare switch is accepted without effect.
        /// </summary>
        [Option("debugger", Required = false, HelpText = "Run host as a debugger.")]
        public bool Debugger { get; set; }
        
        /// <summary>
        /// Program intercepts --secretManagement before parsing, so this option only keeps the
        /// parser from rejecting it.
        /// </summary>
        [Option("secretManagement", Required = false, HelpText = "Run host as a SecretManagement out-of-process runspace.")]
        public bool SecretManagement { get; set; }

        [Option("sessionFolder", Required = false, HelpText = "Debugging session folder")]
        public string SessionFolder { get; set; }

    }
}
