/*
 * Manages terminals in two forms. Instances are started from a Terminal for an identity and driven
 * for commands, completion, prompt and history until idled or stopped. An admin terminal is
 * addressed only by Identity and has a parallel set of calls plus a reset.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface ITerminalManager
    {
        Task StartAdminTerminalAsync(Identity identity);
        Task<TerminalInstance> StartAsync(Terminal terminal, Identity identity);
        void Stop(TerminalInstance terminalInstance);
        void Idle(TerminalInstance instance);
        Task<string> ExecuteCommandAsync(TerminalInstance instance, string command);
        /// <summary>
        /// Completion is computed for the command text at cursorPosition.
        /// </summary>
        Task<TerminalCompletion> CompleteCommandAsync(TerminalInstance instance, string command, int cursorPosition);
        Task<string> GetPromptAsync(TerminalInstance instance);
        Task<IEnumerable<string>> GetCommandHistoryAsync(TerminalInstance instance);
        Task<string> ExecuteAdminTerminalCommandAsync(Identity identity, string command);
        Task<TerminalCompletion> CompleteAdminTerminalCommandAsync(Identity identity, string command, int cursorPosition);
        Task<string> GetAdminTerminalPromptAsync(Identity identity);
        Task<IEnumerable<string>> GetAdminTerminalCommandHistoryAsync(Identity identity);
        /// <summary>
        /// This is a separate call from GetAdminTerminalCommandHistoryAsync, though both return
        /// lists of strings.
        /// </summary>
        Task<IEnumerable<string>> GetAdminTerminalHistoryAsync(Identity identity);
        Task ResetAdminTerminalAsync(Identity identity);
    }
}
