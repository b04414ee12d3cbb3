/*
 * Reports whether the IIS WebSocket optional feature is installed. It scans WMI's
 * Win32_OptionalFeature instances for the one named IIS-WebSockets and maps its InstallState to an
 * Ok or Error result. ShouldCheck limits the check to Windows processes that see an IIS-related
 * environment variable. Check turns any WMI failure into a logged warning and a thrown
 * UnauthorizedAccessException.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Health;

[SupportedOSPlatform("windows")]
public class IisWebSocketCheck : IHealthCheck
{
    public bool Windows => true;

    public bool Unix => false;

    public string Name => "IIS WebSocket Feature Enabled";

    public string Description =>
        "Checks if the IIS WebSocket feature is enabled.";

    public HealthCheck Check(IServiceProvider serviceProvider, System.Collections.Hashtable options)
    {
        try
        {
            using var managementClass = new ManagementClass("Win32_OptionalFeature");
            using var instances = managementClass.GetInstances();
            // The loop stops at the first instance whose Name matches exactly, with case-sensitive
            // comparison, so later instances are not read.
            foreach (ManagementObject managementObject in instances)
            {
                using var instance = managementObject;
                if (managementObject.Properties["Name"].Value.ToString().Equals("IIS-WebSockets"))
                {
                    // An InstallState of 1 is the only value reported as enabled, and any other
                    // state yields Error.
                    if ((uint)managementObject.Properties["InstallState"].Value == 1)
                    {
                        return new HealthCheck()
                        {
                            Status = HealthCheckLevel.Ok,
                            Message = "IIS WebSocket feature is enabled."
                        };
                    }
                    else
                    {
                        return new HealthCheck()
                        {
                            Status = HealthCheckLevel.Error,
                            Message = "IIS WebSocket feature is not enabled."
                        };
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception raised inside the try is logged, whatever its cause, and rethrown
            // wrapped as UnauthorizedAccessException, so a failure never produces the Warning
            // result below.
            serviceProvider.GetRequiredService<ILogger<IisWebSocketCheck>>().LogWarning(
                ex,
                "Unable to read IIS WebSocket status. Ensure that the user running the Universal Server has access to the ROOT\\CIMV2 namespace in WMI.");
            throw new UnauthorizedAccessException("Unable to read IIS WebSocket status. Ensure that the user running the Universal Server has access to the ROOT\\CIMV2 namespace in WMI.", ex);
        }
        // This line is reached only when the enumeration finishes without finding an instance
        // named IIS-WebSockets.
        return new HealthCheck()  { Status = HealthCheckLevel.Warning, Message = "Failed to determine IIS websocket status." };
    }

    public bool ShouldCheck(IServiceProvider serviceProvider)
    {
        // Check if environment variables exist that would indicate we're running in an IIS environment
        if(!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;
        // Either variable being set is taken as the sign of running under IIS, and with neither
        // set the check is skipped.
        if(!(Environment.GetEnvironmentVariable("APP_POOL_ID") != null || Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH") != null))
            return false;

        return true;
    }
}
