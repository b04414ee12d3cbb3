/*
 * Endpoint update and delete by ID. Unlike the other mutation services here, its callbacks also
 * receive a string argument.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IEndpointMutationService
{
    Task<Endpoint> UpdateAsync(long id, Func<Endpoint, string, CancellationToken, Task> prepareAsync, CancellationToken cancellationToken);
    Task<bool> DeleteAsync(long id, Func<Endpoint, string, CancellationToken, Task> validateAsync, CancellationToken cancellationToken);
}
