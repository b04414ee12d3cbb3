using Microsoft.Extensions.DependencyInjection;
using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// AllowMultiple lets one class carry several registrations. Lifetime defaults to Scoped and
    /// Grpc defaults to false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceAttribute : Attribute
    {
        Type _interfaceType;
        ServiceLifetime _lifetime;
        bool _grpc;
        public ServiceAttribute(Type interfaceType, ServiceLifetime lifetime = ServiceLifetime.Scoped, bool grpc = false)
        {
            _interfaceType = interfaceType;
            _lifetime = lifetime;
            _grpc = grpc;
        }

        public Type InterfaceType => _interfaceType;
        public ServiceLifetime Lifetime => _lifetime;
        public bool Grpc => _grpc;
    }
}
