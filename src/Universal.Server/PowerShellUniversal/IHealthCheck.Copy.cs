/*
 * Describes a health check: the platform flags, name and description identify it, ShouldCheck says
 * whether to run it, and Check returns a HealthCheck result using an options hashtable.
 */
using System.Collections;

namespace PowerShellUniversal
{
    public interface IHealthCheck
    {
        bool Windows { get; }
        bool Unix { get; }
        string Name { get; }
        string Description { get; }

        HealthCheck Check(IServiceProvider serviceProvider, Hashtable options);
        bool ShouldCheck(IServiceProvider serviceProvider);
    }
}
