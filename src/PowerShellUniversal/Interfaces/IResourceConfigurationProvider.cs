/*
 * Two asynchronous configuration hooks, ConfigureAsync and PostConfigureAsync, neither taking
 * arguments.
 */
using PowerShellUniversal.Interfaces;

namespace PowerShellUniversal.Interfaces;

public interface IResourceConfigurationProvider
{
    Task ConfigureAsync();
    Task PostConfigureAsync();
}
