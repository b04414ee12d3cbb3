/*
 * Returns the variables of one scope whose names match a wildcard specifier, after turning the
 * specifier into an anchored regular expression.
 */
using System.Text.RegularExpressions;
using PowerShellUniversal;
using UniversalAutomation;

namespace PowerShellUniversal.Automation
{
    public class VariableResolver : UniversalAutomation.IVariableResolver
    {
        private readonly IDatabase _database;

        public VariableResolver(IDatabase database)
        {
            _database = database;
        }

        public IEnumerable<PowerShellUniversal.Variable> GetVariables(string specifier, PowerShellUniversal.VariableScope scope = VariableScope.Instance)
        {
            var variables = _database.Variables
                .Where(m => m.Scope == scope)
                .ToArray();

            // Create a regex - Wildcard has two meanings, ? matches a single character and * matches multiple.
            var regex = "^" + Regex.Escape(specifier).Replace("\\?", ".").Replace("\\*", ".*") + "$";

            foreach (var variable in variables)
            {
                // Example: Api* becomes ^Api.*$, which matches ApiKey but not MyApiKey. All other
                // characters stay literal, and the match is case-sensitive.
                if (Regex.IsMatch(variable.Name, regex))
                    yield return variable;

            }
        }
    }
}
