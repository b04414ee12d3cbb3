/*
 * Writes one audit record asynchronously, with cancellation support.
 */
using PowerShellUniversal.Models.Auditing;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IAuditingService
    {
        Task WriteAsync(AuditRecord auditRecord, CancellationToken cancellationToken);
    }
}
