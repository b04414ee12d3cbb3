/*
 * Service provider that also accepts registration of a service instance typed by its type
 * parameter.
 */
using System;

namespace PowerShellUniversal.Extensibility
{
    public interface IPluginServiceProvider : IServiceProvider
    {
        void AddService<T>(T service);
    }
}
