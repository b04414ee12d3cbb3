/*
 * Resolves variables for a specifier string, and declares the ProcessType enum.
 */
using System.Collections.Generic;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IVariableResolver
    {
        /// <summary>
        /// scope defaults to VariableScope.Global.
        /// </summary>
        IEnumerable<Variable> GetVariables(string specifier, VariableScope scope = VariableScope.Global);
    }

    /// <summary>
    /// The process kinds, declared beside the resolver but not used by it.
    /// </summary>
    public enum ProcessType
    {
        Api,
        Dashboard,
        Job,
        Terminal,
        Security,
        ModuleDiscovery,
        Server,
        Debugger,
        Test,
        Version
    }
}
