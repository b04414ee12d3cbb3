/*
 * Updates branding through a callback that receives a Branding and returns one.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IBrandingMutationService
{
    Task<Branding> UpdateAsync(Func<Branding, CancellationToken, Task<Branding>> prepareAsync, CancellationToken cancellationToken);
}
