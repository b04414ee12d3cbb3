/*
 * Updates settings through a callback that receives a Settings object and returns one.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface ISettingsMutationService
{
    Task<Settings> UpdateAsync(Func<Settings, CancellationToken, Task<Settings>> prepareAsync, CancellationToken cancellationToken);
}
