/*
 * Samples total processor time from the Windows "Processor / % Processor Time / _Total"
 * performance counter and turns the percentage into a health level using thresholds read from the
 * check's options. Each call blocks its thread for about one second between the two counter reads.
 * If the counter can't be read for lack of permission, this is logged and rethrown;
 * HealthCheckService then stores an Error carrying that message.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Health
{
    [SupportedOSPlatform("windows")]
    public class CpuUsageCheck : IHealthCheck
    {
        public bool Windows => true;
        public bool Unix => false;

        public string Name
        {
            get
            {
                return "CPU Usage";
            }
        }

        public string Description
        {
            get
            {
                return "Checks the CPU usage on the server.";
            }
        }

        public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
        {
            // Options may be null when no CustomHealthCheck record exists for this check.
            var thresholds = UtilizationThresholds.FromOptions(options);
            using var serviceScope = serviceProvider.CreateScope();
            var logger = serviceScope.ServiceProvider.GetRequiredService<ILogger<CpuUsageCheck>>();

            decimal cpuUsage;
            // Only UnauthorizedAccessException is caught here; other errors from creating or
            // reading the counter go straight to the caller.
            try
            {
                // using performance counters
                using (PerformanceCounter counter = new PerformanceCounter
                {
                    CategoryName = "Processor",
                    CounterName = "% Processor Time",
                    InstanceName = "_Total"
                })
                {
                    // Initial values are always 0 or un-initialized. Therefore, it is necessary to call the NextValue method
                    // a second time to get an accurate value.
                    counter.NextValue();
                    // Wait for a second to allow the performance counter to refresh
                    System.Threading.Thread.Sleep(1000);
                    // Get the value of the performance counter, with rounding to 2 decimal places
                    cpuUsage = (decimal)Math.Round(counter.NextValue(), 2);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                logger.LogWarning(ex, "Unable to read CPU usage. Ensure that the user running the Universal Server is part of the \"Performance Monitor Users\" group.");
                // A new exception is thrown so that the stored message carries the group hint; the
                // original error is kept as InnerException.
                throw new UnauthorizedAccessException("Unable to read CPU usage. Ensure that the user running the Universal Server is part of the \"Performance Monitor Users\" group.", ex);
            }

            // Example: a second sample of 37.4567 rounds to 37.46, so Evaluate gets 37.46 and the
            // message reads "CPU usage is 37.46%."
            return new HealthCheck
            {
                Status = thresholds.Evaluate((double)cpuUsage),
                Message = $"CPU usage is {cpuUsage}%."
            };
        }

        public bool ShouldCheck(IServiceProvider serviceProvider)
        {
            return true;
        }
    }
}
