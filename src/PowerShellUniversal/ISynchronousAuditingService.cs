/*
 * Writes one audit record synchronously and takes a cancellation token.
 */
using PowerShellUniversal.Models.Auditing;
using System.Threading;

namespace PowerShellUniversal
{
    public interface ISynchronousAuditingService
    {
        void Write(AuditRecord auditRecord, CancellationToken cancellationToken);
    }
}
