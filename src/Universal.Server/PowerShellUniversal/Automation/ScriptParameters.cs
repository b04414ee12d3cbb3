/*
 * Plain data holder for a script's parameters, its parameter sets with a default set, a using
 * string and a display name.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Automation
{
    public class ScriptParameters
    {
        public string DefaultParameterSet { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public List<PowerShellUniversal.ScriptParameter> Parameters { get; set; } = new List<PowerShellUniversal.ScriptParameter>();
        public List<string> ParameterSets { get; set; } = new List<string>();
        public string Using { get; set; }
        public string DisplayName { get; set; }
    }
}
