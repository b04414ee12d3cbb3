/*
 * A pluggable feature describing one language: its name, per-environment version and supported
 * process types.
 */
using System.Collections.Generic;
using UniversalAutomation;

namespace PowerShellUniversal
{
    public interface ILanguageFeature : IFeature
    {
        string Language { get; }
        string GetVersion(ExecutionEnvironment environment);
        /// <summary>
        /// Builds launch arguments from the environment, process type, two ports and the parent
        /// process id.
        /// </summary>
        string GetCommandLineArgs
        (
            ExecutionEnvironment environment,
            ProcessType processType,
            int port,
            int clientPort,
            int parentProcessId
        );

        IEnumerable<ProcessType> SupportedProcessTypes { get; }
    }
}
