using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal.Models.Auditing;
using Serilog;

namespace PowerShellUniversal
{
    public static class AuditingServiceExtensions
    {
        /// <summary>
        /// Persists an audit record when the caller requires a synchronous write path.
        /// Works for both legacy synchronous auditing services and async-only services.
        /// </summary>
        /// <param name="auditingService">Target auditing service instance.</param>
        /// <param name="auditRecord">Audit record to persist.</param>
        /// <param name="cancellationToken">Token to observe while persisting.</param>
        public static void WriteSynchronously(this IAuditingService auditingService, AuditRecord auditRecord, CancellationToken cancellationToken)
        {
            if (auditingService == null)
            {
                throw new ArgumentNullException(nameof(auditingService));
            }

            if (auditRecord == null)
            {
                throw new ArgumentNullException(nameof(auditRecord));
            }

            // Services with a synchronous write are called directly, so no thread waits on an
            // async task.
            if (auditingService is ISynchronousAuditingService syncService)
            {
                syncService.Write(auditRecord, cancellationToken);
                return;
            }

            // Starting WriteAsync on the thread pool keeps its continuations off the caller's
            // synchronization context, so blocking here cannot deadlock on it. GetResult rethrows
            // the original exception, not an AggregateException.
            Task.Run(() => auditingService.WriteAsync(auditRecord, cancellationToken)).GetAwaiter().GetResult();
        }
    }
}
