/*
 * Exposes the current startup snapshot and setters for the loading, database-initialized, ready
 * and error states.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface IStartupStateService
    {
        StartupStateSnapshot Current { get; }

        void SetLoading(string message);

        void MarkDatabaseInitialized();

        void SetReady();

        void SetError(string message);
    }
}
