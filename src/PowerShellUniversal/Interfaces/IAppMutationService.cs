/*
 * Updates or deletes a dashboard by ID, using a caller-supplied prepare or validate callback and a
 * cancellation token.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IAppMutationService
{
    Task<Dashboard> UpdateAsync(long id, Func<Dashboard, CancellationToken, Task> prepareAsync, CancellationToken cancellationToken);
    Task<bool> DeleteAsync(long id, Func<Dashboard, CancellationToken, Task> validateAsync, CancellationToken cancellationToken);
}
