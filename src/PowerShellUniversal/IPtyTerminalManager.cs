/*
 * Manages pseudo-terminal sessions by string id: start one, then read output pages, write input,
 * resize and close it, with Get as a synchronous lookup.
 */
using System.Threading.Tasks;
using System.Threading;

namespace PowerShellUniversal
{
    public interface IPtyTerminalManager
    {
        Task<PtyTerminalInfo> StartAsync(PtyTerminalStart start, CancellationToken cancellationToken);
        PtyTerminalInfo Get(string id);
        /// <summary>
        /// afterSequence is an unsigned sequence position that the returned output page follows.
        /// </summary>
        Task<PtyTerminalOutputPage> ReadAsync(string id, ulong afterSequence, CancellationToken cancellationToken);
        Task WriteAsync(string id, byte[] data, bool protocolResponse, CancellationToken cancellationToken);
        Task ResizeAsync(string id, int columns, int rows, CancellationToken cancellationToken);
        Task CloseAsync(string id, CancellationToken cancellationToken);
        /// <summary>
        /// Works from a TerminalInstance record rather than an id, and reports the outcome as a
        /// bool.
        /// </summary>
        bool TryStop(TerminalInstance instance);
    }
}
