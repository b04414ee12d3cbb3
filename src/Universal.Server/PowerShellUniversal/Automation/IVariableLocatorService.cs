/*
 * Declares a lookup that returns the variables appearing within a given PowerShell script block.
 */
using System.Management.Automation;

namespace PowerShellUniversal.Automation;
public interface IVariableLocatorService
{
    IEnumerable<Variable> GetVariablesPresentInScriptBlock(ScriptBlock scriptBlock);
}
