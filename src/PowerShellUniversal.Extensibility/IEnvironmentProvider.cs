/*
 * Feature contract through which a plugin supplies the execution environments it offers.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Extensibility
{
    public interface IEnvironmentProvider : IFeature
    {
        IEnumerable<ExecutionEnvironment> GetEnvironments();
    }
}
