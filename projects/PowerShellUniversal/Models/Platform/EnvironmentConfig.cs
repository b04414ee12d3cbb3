using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// What a child process needs to set up its PowerShell sessions: the execution environment,
    /// the variables to define, the server folder (for the bundled modules) and, for apps, the
    /// module and command or the startup script to run.
    /// </summary>
    [DataContract]
    public class EnvironmentConfig
    {
        [DataMember(Order = 1)]
        public ExecutionEnvironment Environment { get; set; }

        [DataMember(Order = 2)]
        public List<Variable> Variables { get; set; } = new List<Variable>();

        /// <summary>
        /// The folder the server runs from.
        /// </summary>
        [DataMember(Order = 3)]
        public string ServerPath { get; set; }

        /// <summary>
        /// The secret a terminal process must present.
        /// </summary>
        [DataMember(Order = 4)]
        public string PtyAuthorization { get; set; }

        [DataMember(Order = 5)]
        public string Module { get; set; }

        [DataMember(Order = 6)]
        public string Command { get; set; }

        [DataMember(Order = 7)]
        public string StartupScript { get; set; }
    }
}
