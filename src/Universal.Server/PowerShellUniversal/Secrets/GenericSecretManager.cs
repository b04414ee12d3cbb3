/*
 * Resolves configuration values of the form "$secret:Name" by running Get-Secret -AsPlainText in a
 * fresh PowerShell runspace, and passes any other value through unchanged.
 */
using System.Management.Automation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Secrets
{
    [Service(typeof(UniversalAutomation.IConfigSecretManager), ServiceLifetime.Singleton, false)]
    public class GenericSecretManager : UniversalAutomation.IConfigSecretManager
    {
        private static readonly Lock SyncRoot = new();
        private ILogger<GenericSecretManager> _logger;

        public GenericSecretManager(ILogger<GenericSecretManager> logger)
        {
            _logger = logger;
        }

        public string GetSecret(string name)
        {
            if (name == null)
            {
                return null;
            }

            // The prefix match ignores case, so "$SECRET:Db" is resolved like "$secret:Db".
            if (!name.StartsWith("$secret:", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }

            // "$secret:DbPassword" becomes "DbPassword"; on every failure path below, this
            // stripped name is returned rather than the original value.
            name = name.Substring("$secret:".Length);

            try
            {
                using var runspace = GetRunspace();
                using var ps = PowerShell.Create();
                ps.Runspace = runspace;

                ps.AddStatement().AddCommand("Get-Secret").AddParameter("Name", name).AddParameter("AsPlainText");

                // The static lock serializes invocation across all instances; runspace creation
                // above runs outside it.
                lock (SyncRoot)
                {
                    var result = ps.Invoke<string>().FirstOrDefault();

                    // Errors are logged but not thrown; when there is no output, the stripped name
                    // is returned.
                    if (ps.HadErrors)
                    {
                        var firstError = ps.Streams.Error.First();
                        _logger.LogError(firstError.Exception, $"Failed to read secret: {firstError}");
                    }

                    return result ?? name;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read secret.");
                return name;
            }

        }

        /// <summary>
        /// Each call builds and opens a new runspace from the default session state, which the
        /// caller's using disposes; on Windows the execution policy is set to Unrestricted.
        /// </summary>
        private static System.Management.Automation.Runspaces.Runspace GetRunspace()
        {
            var initialSessionState = System.Management.Automation.Runspaces.InitialSessionState.CreateDefault2();
            initialSessionState.AuthorizationManager = new System.Management.Automation.AuthorizationManager("Microsoft.PowerShell");

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                initialSessionState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Unrestricted;
            }

            var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(initialSessionState);
            runspace.Open();
            return runspace;
        }
    }
}
