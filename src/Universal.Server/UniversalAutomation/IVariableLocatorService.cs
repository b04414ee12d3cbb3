/*
 * Declares a lookup that returns the Variable objects present in a given PowerShell script block.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IVariableLocatorService
    {
        IEnumerable<Variable> GetVariablesPresentInScriptBlock(ScriptBlock scriptBlock);
    }
}
