/*
 * Reads audit log entries. QueryAsync returns a query result of entries, and ExportAsync takes the
 * same query type and writes entries to a caller-supplied stream in a chosen format.
 */
using PowerShellUniversal.Models.Auditing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IAuditLogService
    {
        Task<QueryResult<AuditLogEntry>> QueryAsync(AuditLogQuery query, CancellationToken cancellationToken);

        Task ExportAsync(AuditLogQuery query, AuditLogExportFormat format, Stream output, CancellationToken cancellationToken);
    }
}
