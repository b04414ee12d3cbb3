/*
 * Launches PowerShell Editor Services through its bundled start script in a new PowerShell
 * instance and awaits it. The log file and the session details file are written into the caller's
 * session folder. If the run had errors, each error record is logged and the method returns
 * without throwing.
 */
using System.Management.Automation;
using System.Management.Automation.Language;
using Microsoft.Extensions.Logging;

namespace host;
public static class HostDebugger
{
    public static async Task StartDebuggerAsync(string sessionFolder, ILogger logger)
    {
        using var ps = PowerShell.Create();

        // The bundled modules are expected in Modules/PowerShellEditorServices beside the loaded
        // assembly.
        var modulePath = Path.GetDirectoryName(typeof(HostDebugger).Assembly.Location);
        var bundledModulesPath = Path.Combine(modulePath, "Modules", "PowerShellEditorServices");
        var editorServicesHostScript = Path.Combine(bundledModulesPath, "Start-EditorServices.ps1");

        ps.AddCommand(editorServicesHostScript)
            .AddParameter("BundledModulesPath", bundledModulesPath)
            .AddParameter("LogPath", Path.Combine(sessionFolder, "logs.log"))
            .AddParameter("SessionDetailsPath", Path.Combine(sessionFolder, "session.json"))
            .AddParameter("FeatureFlags", new List<string>())
            .AddParameter("AdditionalModules", new List<string>())
            .AddParameter("HostName", "PowerShell Universal")
            .AddParameter("HostProfileId", "PowerShellUniversal")
            .AddParameter("HostVersion", "1.0.0")
            .AddParameter("LogLevel", "Diagnostic");

        // This attaches to the start script added above, as a switch with no value.
        ps.AddParameter("DebugServiceOnly");

        // Invoke the command
        await ps.InvokeAsync();

        // Check for errors
        if (ps.HadErrors)
        {
            // Each error record is logged as its own entry.
            foreach (var error in ps.Streams.Error)
            {
                logger.LogError(error.ToString());
            }
            return;
        }
    }
}
