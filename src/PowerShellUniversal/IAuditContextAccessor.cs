/*
 * Exposes the current audit context; BeginScope takes a context and returns an IDisposable.
 */
using System;

namespace PowerShellUniversal
{
    public interface IAuditContextAccessor
    {
        AuditContext Current { get; }

        IDisposable BeginScope(AuditContext context);
    }
}
