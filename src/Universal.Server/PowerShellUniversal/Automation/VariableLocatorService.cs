/*
 * Finds stored variables that a script block refers to. It walks every variable expression in the
 * block's syntax tree, nested script blocks included, and looks each name up case-insensitively
 * among the database variables. Results are produced lazily, one per reference, so a name used
 * twice yields its variable twice. Each reference reads the variable list again.
 */
using System.Management.Automation;
using UniversalAutomation;

namespace PowerShellUniversal.Automation
{
    public class VariableLocatorService : IVariableLocatorService
    {
        private readonly PowerShellUniversal.IDatabase _database;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        public VariableLocatorService(PowerShellUniversal.IDatabase database, 
            Microsoft.Extensions.Logging.ILogger<VariableLocatorService> logger)
        {
            _database = database;
            _logger = logger;
        }

        public IEnumerable<Variable> GetVariablesPresentInScriptBlock(ScriptBlock scriptBlock)
        {
             var variables = scriptBlock.Ast
                .FindAll(m => m is System.Management.Automation.Language.VariableExpressionAst, true)
                .Cast<System.Management.Automation.Language.VariableExpressionAst>()
                .ToArray();

            foreach (var variableAst in variables)
            {
                // Keeps only the text after the last colon, so a reference like $env:Path looks up
                // Path.
                var variableName = variableAst.VariablePath.UserPath.Split(':').Last();

                var exists = _database.Variables.Get()
                    .Where(m => m.Name.Equals(variableName, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();

                if (exists is not null)
                    yield return exists;
            }

            yield break;
        }
    }
}
