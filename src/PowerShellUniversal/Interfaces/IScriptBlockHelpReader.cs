using System.Collections.Generic;
using PowerShellUniversal.Models;

namespace PowerShellUniversal.Interfaces
{
    /// <summary>
    /// Reads PowerShell comment-based help.
    /// </summary>
    public interface IScriptBlockHelpReader
    {
        /// <summary>
        /// Creates a script block help for the specified script file.
        /// </summary>
        /// <param name="path">The full path to the script.</param>
        /// <returns>An instance of <see cref="ScriptBlockHelp"/> or null if either the file doesn't exist or there is no help defined within the file.</returns>
        ScriptBlockHelp GetHelp(string path);
        /// <summary>
        /// Overload for a command inside a module rather than a script file.
        /// </summary>
        ScriptBlockHelp GetHelp(string module, string command);
        ScriptBlockHelp GetScriptBlockHelp(string path);
        ScriptBlockHelp GetScriptBlockHelp(string module, string command);
        /// <summary>
        /// Returns the complete help as one text string, not a parsed structure.
        /// </summary>
        string GetFullHelpText(string module, string command);
        CommandHelp GetCommandHelp(string module, string command);

        /// <summary>
        /// Fetches synopses for many commands in one call, keyed by command name.
        /// </summary>
        IReadOnlyDictionary<string, string> GetCommandSynopses(
            string module,
            IReadOnlyCollection<string> commands);
    }
}
