/*
 * Pooled runspace source that hands out runspace references synchronously or asynchronously and
 * takes them back. It also resets the pool, updates session state and reports whether it is
 * exhausted.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace PowerShellUniversal;

public interface IUDRunspaceFactory : IDisposable
{
    void ResetPool();
    RunspaceReference GetRunspace();
    Task<RunspaceReference> GetRunspaceAsync();
    void ReturnRunspace(RunspaceReference runspace);
    void UpdateSessionState(InitialSessionState initialSessionState);
    bool IsExhausted { get; }
}
