/*
 * Same shape as the dashboard mutations, applied to dashboard pages: update by ID through a
 * prepare callback, and delete through a validate callback.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IAppPageMutationService
{
    Task<DashboardPage> UpdateAsync(long id, Func<DashboardPage, CancellationToken, Task> prepareAsync, CancellationToken cancellationToken);
    Task<bool> DeleteAsync(long id, Func<DashboardPage, CancellationToken, Task> validateAsync, CancellationToken cancellationToken);
}
