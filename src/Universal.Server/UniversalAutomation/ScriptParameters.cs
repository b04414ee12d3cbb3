/*
 * Data holder for a script's parameter metadata, parameter set names and display text.
 */
using PowerShellUniversal;
using System.Collections.Generic;

namespace UniversalAutomation
{
    public class ScriptParameters
    {
        /// <summary>
        /// Both lists start empty on construction.
        /// </summary>
        public List<ScriptParameter> Parameters { get; set; } = new List<ScriptParameter>();
        public string DefaultParameterSet { get; set; }
        public List<string> ParameterSets { get; set; } = new List<string>();
        public string Using { get; set; }
        public string DisplayName { get; set; }
    }
}
