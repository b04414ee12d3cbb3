using System.Management.Automation;
using System.Management.Automation.Host;

namespace PowerShellUniversal
{
    /// <summary>
    /// Finds the server connection of the runspace a cmdlet runs in: the variables the job,
    /// API and terminal runspaces set, or the PSUExecutionContext their host carries as PrivateData.
    /// </summary>
    public static class GrpcServices
    {
        public static IPSUExecutionContext GetPSUExecutionContext(PSHost host)
        {
            return host?.PrivateData?.BaseObject as IPSUExecutionContext;
        }

        /// <summary>
        /// The UniversalClient variable wins; the host's client counts only while its integrated
        /// connection is enabled (Disconnect-PSUServer turns it off).
        /// </summary>
        public static IClient GetUniversalClient(PSHost host, SessionState sessionState)
        {
            if (sessionState?.PSVariable.GetValue("UniversalClient") is IClient client)
            {
                return client;
            }

            var context = GetPSUExecutionContext(host);
            return context?.IntegratedPort != null ? context.UniversalClient : null;
        }

        public static IJobAgent GetJobAgent(PSHost host, SessionState sessionState)
        {
            return sessionState?.PSVariable.GetValue("JobAgent") as IJobAgent ?? GetPSUExecutionContext(host)?.JobAgent;
        }
    }
}
