/*
 * Flags the server's own assembly as blocked when its Zone.Identifier alternate data stream marks
 * it as coming from the Internet zone (ZoneId=3), which Unblock-File clears. The stream is read
 * through a PowerShell Get-Content call. Any failure, including a file with no such stream, is
 * logged, and the check still reports Ok.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Management.Automation;
using UniversalAutomation;

namespace PowerShellUniversal.Health
{
    public class BlockedFileCheck : IHealthCheck
    {
        public bool Windows => true;
        public bool Unix => false;

        public string Name
        {
            get
            {
                return "Blocked File";
            }
        }

        public string Description
        {
            get
            {
                return "Checks for blocked files on the PSU service.";
            }
        }

        public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
        {
            using var ps = System.Management.Automation.PowerShell.Create();
            // Only this one assembly is inspected; no other installation files are read.
            var dllPath = typeof(BlockedFileCheck).Assembly.Location;
            var logger = serviceProvider.GetRequiredService<ILogger<BlockedFileCheck>>();
            var healthCheck = new HealthCheck()
            {
                Status = HealthCheckLevel.Ok
            };

            ps.Commands.Clear();

            try
            {

                // -Raw returns the whole stream as one string, so the first result holds all of
                // its lines, not just the first line.
                ps.AddCommand("Get-Content").AddParameter("Path", dllPath).AddParameter("Stream", "Zone.Identifier").AddParameter("Raw");

                var firstLine = ps.Invoke<string>().FirstOrDefault();

                // Null means no output came back; "ZoneId=3" anywhere in the text counts as
                // blocked.
                if (firstLine != null && firstLine.Contains("ZoneId=3"))
                {
                    return new HealthCheck
                    {
                        Status = HealthCheckLevel.Error,
                        Message = "Deleted blocked files in the PowerShell Universal installation directory. Run Unblock-File against the installation media and restart the service."
                    };
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred while checking the file {File}.", dllPath);
            }

            return healthCheck;
        }

        public bool ShouldCheck(IServiceProvider serviceProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

            // The query ignores Computer and Current, so one stored Ok row from any node or any
            // earlier run stops this check from running again. HealthCheckService stores such
            // rows.
            return database.GetTable<HealthCheck>().Exists(m => m.Name == Name && m.Status == HealthCheckLevel.Ok) == false;
        }
    }
}
