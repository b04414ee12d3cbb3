/*
 * Declares one call that builds an EnvironmentConfig from a startup script string and an
 * ExecutionEnvironment.
 */
using PowerShellUniversal;
using System.Collections.Concurrent;

namespace Universal.Server.Services
{
    public interface IEnvironmentService
    {
        EnvironmentConfig GetEnvironmentConfig(string startUpScript, ExecutionEnvironment environment);
    }
}
