/*
 * Base for the PSU cmdlets. It turns the connection parameters, session variables and
 * Connect-PSUServer defaults into a server client (Client) or transport (RestService).
 * Configuration tells derived cmdlets whether they run inside a configuration script, and
 * InReadonlyRegion whether the caller sits in a PSUHeader or PSUFooter region. Both connection
 * getters write the resolved name and token back into ComputerName and AppToken, so later accesses
 * reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.IO;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public partial class RemoteCommand : PSCmdlet
    {
        internal static RestService CheckVersion(PSCmdlet cmdlet, string computerName, string appToken, bool useDefaultCredentials)
        {
            return new RestService(computerName, appToken, useDefaultCredentials);
        }

        [Parameter()]
        [Alias("Uri")]
        public string ComputerName { get; set; }

        [Parameter()]
        public string AppToken { get; set; }

        [Parameter()]
        public SwitchParameter UseDefaultCredentials { get; set; }

        /// <summary>
        /// True whenever a PSUConfiguration variable is visible with a non-null value; without that
        /// variable the cmdlets run in remote mode.
        /// </summary>
        public bool Configuration => GetVariableValue("PSUConfiguration") != null;

        public bool InReadonlyRegion
        {
            get
            {
                // Interactive input or a missing script file leaves no text to scan, so the call
                // counts as writable.
                if (string.IsNullOrEmpty(this.MyInvocation.ScriptName) || !File.Exists(this.MyInvocation.ScriptName))
                {
                    return false;
                }

                var scriptText = File.ReadAllText(this.MyInvocation.ScriptName);

                // ScriptLineNumber is 1-based while the split array is 0-based, so subtracting one
                // makes callLine comparable to count.
                var callLine = this.MyInvocation.ScriptLineNumber - 1;
                var lines = scriptText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

                var count = 0;
                var readOnlyStartLine = -1;
                var readOnlyEndLine = -1;
                var footerRegionStartLine = -1;
                var footerRegionEndLine = -1;

                foreach(var line in lines)
                {
                    // A later PSUHeader line overwrites the start index, while the end index below
                    // is set only once.
                    if (line.Trim().EqualsIgnoreCase("#region PSUHeader"))
                    {
                        readOnlyStartLine = count;
                    }
                    else if (line.Trim().EqualsIgnoreCase("#region PSUFooter"))
                    {
                        footerRegionStartLine = count;
                    }

                    // The first #endregion after the header start closes it, and later #endregion
                    // lines are ignored. A nested #region inside the header therefore ends the
                    // range at its own #endregion.
                    if (readOnlyStartLine > -1 && readOnlyEndLine == -1 && line.Trim().EqualsIgnoreCase("#endregion"))
                    {
                        readOnlyEndLine = count;
                    }

                    // The footer range is found independently in the same way, so one #endregion
                    // line closes both if both regions are open at once.
                    if (footerRegionStartLine > -1 && footerRegionEndLine == -1 && line.Trim().EqualsIgnoreCase("#endregion"))
                    {
                        footerRegionEndLine = count;
                    }

                    count++;
                }

                if (callLine > readOnlyStartLine && callLine < readOnlyEndLine)
                {
                    return true;
                }

                if (callLine > footerRegionStartLine && callLine < footerRegionEndLine)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// When set and GrpcServices supplies a client, Client returns that client and ignores the
        /// connection parameters.
        /// </summary>
        [Parameter()]
        public SwitchParameter Integrated { get; set; }

        /// <summary>
        /// What Connect-PSUServer stored: its Runspace-scope variables first, then its Process-scope defaults.
        /// </summary>
        private string DefaultComputerName => SessionState.PSVariable.GetValue("DefaultComputerName") as string ?? ConnectServerCommand.DefaultComputerName;
        private string DefaultAppToken => SessionState.PSVariable.GetValue("DefaultAppToken") as string ?? ConnectServerCommand.DefaultAppToken;
        private bool DefaultUseDefaultCredentials => SessionState.PSVariable.GetValue("DefaultUseDefaultCredentials") is bool value ? value : ConnectServerCommand.DefaultUseDefaultCredentials;

        /// <summary>
        /// Returns the parameters stored for a script. In configuration mode it matches the script
        /// by path against the PSU_Database rows; otherwise it asks the server.
        /// </summary>
        public IEnumerable<ScriptParameter> GetScriptParameters(global::PowerShellUniversal.Script Script)
        {
            if (Configuration)
            {
                var database = this.SessionState.PSVariable.GetValue("PSU_Database") as IDatabase;

                // Without the PSU_Database variable there is nothing to search, so this throws
                // instead of returning an empty result.
                if (database == null)
                {
                    throw new Exception("Database was not found. This cmdlet can only be run in this mode when configuring PSU.");
                }

                if (Script == null)
                {
                    return Array.Empty<ScriptParameter>();
                }

                // Backslashes become the platform separator, so a Windows-style path still matches
                // on Linux. The case-insensitive match runs on the rows (the database can't run it).
                var script = database.Scripts.ToArray()
                    .Where(m => m.FullPath.Equals(Script.FullPath.Replace('\\', Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

                // No matching script and a script without parameters both give an empty array, not
                // an error.
                if (script == null)
                {
                    return new ScriptParameter[] { };
                }

                if (script.ScriptParameters == null)
                {
                    return new ScriptParameter[] { };
                }

                return script.ScriptParameters.ToArray();
            }
            else
            {
                if (Script == null)
                {
                    return Array.Empty<ScriptParameter>();
                }

                // With Id 0 the script is first looked up by its path, with backslashes converted
                // to the platform separator as in the configuration branch.
                if (Script.Id == 0)
                {
                    this.WriteVerbose($"Script has no ID. Looking up script with full path {Script.FullPath}");

                    Script = Client.GetScriptByName(Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar)).ToResult();
                }

                if (Script == null)
                {
                    throw new Exception("Script not found.");
                }

                this.WriteVerbose($"Looking up parameters for script {Script.Id}");

                var parameters = Client.GetScriptParameters(Script).ToResult();

                foreach(var param in parameters)
                {
                    this.WriteVerbose($"Parameter: {param.Name}");
                }

                return parameters.ToArray();
            }
        }

        /// <summary>
        /// Resolves the connection settings on every read and returns a new InternalHttpClient,
        /// unless the gRPC client applies.
        /// </summary>
        public IClient Client
        {
            get
            {
                var client = GrpcServices.GetUniversalClient(Host, SessionState);

                if (Integrated && client != null)
                {
                    return client;
                }

                // Resolution order for the server name: the ComputerName parameter, then
                // DefaultComputerName, then the PSUComputerName session variable.
                var psuVarComputerName = SessionState.PSVariable.GetValue("PSUComputerName") as string;

                // With no name anywhere, an existing gRPC client is used even without Integrated.
                if (ComputerName == null && DefaultComputerName == null && psuVarComputerName == null)
                {
                    if (client != null)
                    {
                        return client;
                    }

                    throw new Exception("Specify a computer name or use the Connect-PSUServer command.");
                }

                if (ComputerName == null && DefaultComputerName != null)
                {
                    ComputerName = DefaultComputerName;
                }
                else if (ComputerName == null && psuVarComputerName != null)
                {
                    ComputerName = psuVarComputerName;
                }

                if (!string.IsNullOrEmpty(ComputerName) && !ComputerName.StartsWith("HTTPS", StringComparison.OrdinalIgnoreCase)
                    && !ComputerName.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                {
                    ComputerName = "http://" + ComputerName + ":5000";
                }

                // An explicit AppToken wins; otherwise a non-empty PSUAppToken session variable is
                // used, else DefaultAppToken.
                if (AppToken == null)
                {
                    var psuAppToken = SessionState.PSVariable.GetValue("PSUAppToken") as string;

                    if (string.IsNullOrEmpty(psuAppToken))
                    {
                        AppToken = DefaultAppToken;
                    }
                    else
                    {
                        AppToken = psuAppToken;
                    }
                }

                // Either the switch or the stored default turns on default credentials.
                return new InternalHttpClient(ComputerName, AppToken, UseDefaultCredentials || DefaultUseDefaultCredentials);
            }
        }

        /// <summary>
        /// Same resolution as Client but without the gRPC fallback, so a missing computer name
        /// always throws here.
        /// </summary>
        protected ICmdletTransport RestService
        {
            get
            {
                var psuVarComputerName = SessionState.PSVariable.GetValue("PSUComputerName") as string;

                if (ComputerName == null && DefaultComputerName == null && psuVarComputerName == null)
                {
                    throw new Exception("Specify a computer name or use the Connect-PSUServer command.");
                }

                if (ComputerName == null && DefaultComputerName != null)
                {
                    ComputerName = DefaultComputerName;
                }
                else if (ComputerName == null && psuVarComputerName != null)
                {
                    ComputerName = psuVarComputerName;
                }

                if (!string.IsNullOrEmpty(ComputerName) && !ComputerName.StartsWith("HTTPS", StringComparison.OrdinalIgnoreCase)
                    && !ComputerName.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase))
                {
                    ComputerName = "http://" + ComputerName + ":5000";
                }

                if (AppToken == null)
                {
                    var psuAppToken = SessionState.PSVariable.GetValue("PSUAppToken") as string;

                    if (string.IsNullOrEmpty(psuAppToken))
                    {
                        AppToken = DefaultAppToken;
                    }
                    else
                    {
                        AppToken = psuAppToken;
                    }
                }

                return CheckVersion(this, ComputerName, AppToken, UseDefaultCredentials || DefaultUseDefaultCredentials);
            }
        }
    }
}
