using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal
{
    /// <summary>
    /// A runspace lent out by a runspace factory. Disposing the reference hands the runspace back
    /// to the factory, once.
    /// </summary>
    public class RunspaceReference : IDisposable
    {
        private readonly IUDRunspaceFactory _factory;
        private bool _returned;

        public RunspaceReference(Runspace runspace, IUDRunspaceFactory factory = null)
        {
            Runspace = runspace ?? throw new ArgumentNullException(nameof(runspace));
            _factory = factory;
        }

        public Runspace Runspace { get; }

        /// <summary>
        /// Makes the PowerShell instance run in this runspace.
        /// </summary>
        public void SetRunspace(PowerShell powerShell)
        {
            powerShell.Runspace = Runspace;
        }

        public void Dispose()
        {
            if (_returned)
            {
                return;
            }

            _returned = true;
            _factory?.ReturnRunspace(this);
        }
    }
}
