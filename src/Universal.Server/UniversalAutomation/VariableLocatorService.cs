/*
 * Finds stored variables referenced by a PowerShell script block: every variable expression in its
 * AST, nested blocks included, is reduced to a bare name and matched case-insensitively against
 * the database's variables, yielding matches lazily.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public class VariableLocatorService : IVariableLocatorService
    {
        private readonly IDatabase _database;
        private readonly ILogger _logger;

        public VariableLocatorService(IDatabase database, ILogger<VariableLocatorService> logger)
        {
            _database = database;
            _logger = logger;
        }

        public IEnumerable<Variable> GetVariablesPresentInScriptBlock(ScriptBlock scriptBlock)
        {
            var variableExpressionAsts = scriptBlock.Ast.FindAll(m => m is VariableExpressionAst, true).Cast<VariableExpressionAst>().ToArray();

            foreach (var variableExpressionAst in variableExpressionAsts)
            {
                // Keeps only the text after the last colon, so $env:Path gives Path and
                // $Script:Foo gives Foo.
                var variableName = variableExpressionAst.VariablePath.UserPath.Split(':').Last();

                // The database list is read again for each variable expression, and only the first
                // name match is kept.
                var variable = _database.Variables.Get().Where(m => m.Name.Equals(variableName, System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (variable != null)
                {
                    // A variable referenced several times is yielded once per reference, so
                    // results can repeat.
                    yield return variable;
                }
            }

        }
    }
}
