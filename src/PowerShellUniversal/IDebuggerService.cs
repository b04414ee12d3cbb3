using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Executes operations using the PowerShell debugger
    /// </summary>
    public interface IDebuggerService
    {
        /// <summary>
        /// Notifies the hub that a breakpoint was hit
        /// </summary>
        Task<PSUBreakpoint> BreakpointHitAsync(PSUBreakpoint breakpoint);

        /// <summary>
        /// Edits the value of a breakpoint
        /// </summary>
        Task UpdateBreakpointAsync(PSUBreakpoint breakpoint);
        
        /// <summary>
        /// Gets the details for a breakpoint
        /// </summary>
        Task<PSUBreakpoint> GetBreakpointAsync(long id);

        /// <summary>
        /// Notifies the hub that a debugger is attached
        /// </summary>
        Task Connect();

        /// <summary>
        /// Notifies the hub that the debugger has disconnected
        /// </summary>
        Task Disconnect();

        /// <summary>
        /// Sends a message to the debug clients
        /// </summary>
        Task Message(string message);

        /// <summary>
        /// Indicates that a debugger may be attached
        /// </summary>
        bool IsDebuggerAttacked();
    }
}
