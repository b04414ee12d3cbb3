/*
 * Reports whether default server connection settings exist, without making any request. By default
 * it outputs a bool; with -Detailed it outputs a ServerConnectionInfo giving the scope, the
 * computer name and the kind of authentication.
 */
using PowerShellUniversal;
using Serilog;
using System.Management.Automation;
using System.Security;

namespace UniversalAutomation
{
    [Cmdlet(VerbsDiagnostic.Test, "PSUServerConnection")]
    [Alias("Test-UAServerConnection")]
    [OutputType(typeof(bool), typeof(ServerConnectionInfo))]
    public class TestServerConnectionCommand : PSCmdlet
    {

        [Parameter]
        public SwitchParameter Detailed { get; set; }

        /// <summary>
        /// Runs once per invocation in BeginProcessing, since it needs no pipeline input.
        /// </summary>
        protected override void BeginProcessing()
        {

            var connected = CheckConnection(out var connectionInfo);
            if (Detailed)
                WriteObject(connectionInfo);
            else
                WriteObject(connected);

        }

        /// <summary>
        /// Static defaults on ConnectServerCommand take precedence and report scope Process;
        /// otherwise the DefaultComputerName runspace variable and its sibling variables report
        /// scope Runspace. A non-empty computer name is the only thing needed to count as
        /// connected.
        /// </summary>
        bool CheckConnection(out ServerConnectionInfo connectionInfo)
        {
            // these are the default static values used when no new connection is created
            if (!string.IsNullOrEmpty(ConnectServerCommand.DefaultComputerName))
            {
                connectionInfo = new ServerConnectionInfo
                {
                    IsConnected = true,
                    Scope = "Process",
                    ComputerName = ConnectServerCommand.DefaultComputerName,
                    AuthenticationType = GetAuthenticationType(ConnectServerCommand.DefaultAppToken, ConnectServerCommand.DefaultUseDefaultCredentials, ConnectServerCommand.DefaultCredential)
                };
                return true;
            }

            var computerName = SessionState.PSVariable.GetValue("DefaultComputerName") as string;
            if (!string.IsNullOrEmpty(computerName))
            {
                var appToken = SessionState.PSVariable.GetValue("DefaultAppToken") as string;
                // The value is read untyped and later cast with as bool?, so a value that is not a
                // bool counts as unset.
                var useDefault = SessionState.PSVariable.GetValue("DefaultUseDefaultCredentials");
                var credential = SessionState.PSVariable.GetValue("DefaultCredential") as PSCredential;

                connectionInfo = new ServerConnectionInfo
                {
                    IsConnected = true,
                    Scope = "Runspace",
                    ComputerName = computerName,
                    AuthenticationType = GetAuthenticationType(appToken, useDefault as bool?, credential)
                };
                return true;
            }

            // When not connected, every descriptive field is null.
            connectionInfo = new ServerConnectionInfo
            {
                IsConnected = false,
                Scope = null,
                ComputerName = null,
                AuthenticationType = null
            };

            return false;

        }

        /// <summary>
        /// Precedence goes app token, then default Windows credentials, then a PSCredential. For
        /// example, with both an app token and a credential set, the result is AppToken.
        /// </summary>
        string GetAuthenticationType(string appToken, bool? useDefaultCredentials, PSCredential credential)
        {
            if (!string.IsNullOrEmpty(appToken))
                return "AppToken";

            if (useDefaultCredentials == true)
                return "WindowsAuthentication";

            if (credential != null)
                return "Basic";

            return "None";

        }
    }

    /// <summary>
    /// Output shape for -Detailed, where Scope is Process, Runspace or null.
    /// </summary>
    public class ServerConnectionInfo
    {

        public bool IsConnected { get; set; }
        public string Scope { get; set; }
        public string ComputerName { get; set; }
        public string AuthenticationType { get; set; }

    }
}
