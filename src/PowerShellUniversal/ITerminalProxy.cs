/*
 * Disposable terminal session handle that starts, runs or completes commands under an optional
 * security context, and reads history. Execution takes a recordHistory flag that defaults to true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface ITerminalProxy : IDisposable
    {
        Task StartAsync();
        Task<string> ExecuteCommandAsync(string command, string? securityContext = null, bool recordHistory = true);
        Task<TerminalCompletion> CompleteCommandAsync(string command, int cursorPosition, string? securityContext = null);
        Task<IEnumerable<string>> GetHistory();
        Task<IEnumerable<string>> GetCommandHistoryAsync();
    }
}
