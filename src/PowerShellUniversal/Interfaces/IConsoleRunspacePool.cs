/*
 * Hands out disposable references to runspaces by name, and each reference exposes its runspace.
 */
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal.Interfaces
{
    public interface IConsoleRunspaceReference : IDisposable
    {
        Runspace Runspace { get;  }
    }

    public interface IConsoleRunspacePool
    {
        IConsoleRunspaceReference Get(string name);
    }
}
