/*
 * Create, update and delete for authentication methods, each taking a callback and a cancellation
 * token. Delete reports its result as a boolean.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IAuthenticationMethodMutationService
{
    /// <summary>
    /// Create receives the new item itself with a validate callback, rather than an ID.
    /// </summary>
    Task<AuthenticationMethod> CreateAsync(AuthenticationMethod item, Func<AuthenticationMethod, CancellationToken, Task> validateAsync, CancellationToken cancellationToken);
    Task<AuthenticationMethod> UpdateAsync(long id, Func<AuthenticationMethod, CancellationToken, Task> prepareAsync, CancellationToken cancellationToken);
    Task<bool> DeleteAsync(long id, Func<AuthenticationMethod, CancellationToken, Task> validateAsync, CancellationToken cancellationToken);
}
