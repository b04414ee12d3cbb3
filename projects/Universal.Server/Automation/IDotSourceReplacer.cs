using System.Management.Automation.Language;

namespace UniversalAutomation;

/// <summary>
/// Rewrites a script's dot-sourced .ps1 files that are scripts of the repository into calls of
/// those scripts by id (DotSourceReplacer).
/// </summary>
public interface IDotSourceReplacer
{
    string Replace(string root, Ast ast);
}
