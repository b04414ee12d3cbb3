/*
 * Hands out PSUDataContext instances for a context type, sync or async, with local and
 * newConnection flags defaulting to false; only the sync overload requires a data protection key
 * context.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal
{
    public interface IEFContextFactory
    {
        PSUDataContext GetContext<TContext>(bool local = false, bool newConnection = false) where TContext : PSUDataContext, IDataProtectionKeyContext;
        Task<PSUDataContext> GetContextAsync<TContext>(bool local = false, bool newConnection = false) where TContext : PSUDataContext;
    }
}
