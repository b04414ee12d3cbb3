/*
 * Rates server memory use by dividing used by total memory from MemoryMetricsClient and grading
 * the resulting percentage against thresholds read from the options.
 */
using System.Collections;

namespace PowerShellUniversal.Health;

public class MemoryCheck : IHealthCheck
{
    public bool Windows => true;

    public bool Unix => true;

    public string Name => "Memory Utilization";

    public string Description =>
        "Checks the memory utilization on the server.";

    public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
    {
        
        var thresholds = UtilizationThresholds.FromOptions(options);
        var client = new MemoryMetricsClient();

        var mem = client.GetMetrics();

        // This is a fraction from 0 to 1: 6144 used of 8192 gives 0.75, so Evaluate receives 75
        // while the P2 format shows it as 75.00 %.
        var percent = mem.Used / mem.Total;

        return new HealthCheck()
        {
            Status = thresholds.Evaluate(percent*100),
            Message = $"Memory utilization is {percent:P2}."
        };
    }

    public bool ShouldCheck(IServiceProvider serviceProvider)
    {
        return true;
    }
}
