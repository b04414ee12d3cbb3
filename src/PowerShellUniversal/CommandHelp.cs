/*
 * Plain data shapes describing a PowerShell command's help. A CommandHelp carries status, names,
 * synopsis, description and error text, plus lists of parameter sets, parameters, examples and
 * links. Parameter sets and parameters refer to each other only by name strings, not by object
 * references. Every list property starts empty rather than null, so a freshly built object can be
 * enumerated without null checks.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class CommandHelp
    {
        public CommandHelpStatus Status { get; set; }
        public string Name { get; set; }
        public string AliasName { get; set; }
        public string Module { get; set; }
        public string CommandType { get; set; }
        public bool HasHelp { get; set; }
        public string Synopsis { get; set; }
        public string Description { get; set; }
        public string ErrorMessage { get; set; }
        public List<CommandParameterSetHelp> ParameterSets { get; set; } = new List<CommandParameterSetHelp>();
        public List<CommandParameterHelp> Parameters { get; set; } = new List<CommandParameterHelp>();
        public List<CommandExampleHelp> Examples { get; set; } = new List<CommandExampleHelp>();
        public List<string> Links { get; set; } = new List<string>();
    }

    public class CommandParameterSetHelp
    {
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public List<string> MandatoryParameters { get; set; } = new List<string>();
        public List<string> Parameters { get; set; } = new List<string>();
    }

    public class CommandParameterHelp
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; }
        public string Description { get; set; }
        public int? Position { get; set; }
        /// <summary>
        /// Derived, not stored: a parameter counts as mandatory when at least one parameter set
        /// lists it as mandatory. An empty MandatoryIn means it is optional in every set, even if
        /// it appears in ParameterSets.
        /// </summary>
        public bool IsMandatory => MandatoryIn.Count > 0;
        public List<string> ParameterSets { get; set; } = new List<string>();
        public List<string> MandatoryIn { get; set; } = new List<string>();
        public List<string> ValidValues { get; set; } = new List<string>();
    }

    public class CommandExampleHelp
    {
        public int Number { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
    }
}
