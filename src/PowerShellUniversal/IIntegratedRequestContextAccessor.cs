using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// Used for storing a current context in an async task that some services can access statically
    /// (IPowerShellVariableProvider).
    /// </summary>
    public interface IIntegratedRequestContextAccessor
    {
        /// <summary>
        /// Gets the current security context in the current async context
        /// </summary>
        /// <value> The current. </value>
        SecurityContext Current { get; }

        /// <summary>
        /// Pushes a new context onto the call stack. A disposable scope is returned that restores the previous context.
        /// </summary>
        System.IDisposable Push(SecurityContext securityContext);
    }
}
