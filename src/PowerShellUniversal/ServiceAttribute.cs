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
        public ServiceAttribute(Type interfaceType, ServiceLifetime lifetime = ServiceLifetime.Scoped, bool grpc = false, bool overwrite = false)
        {
            _interfaceType = interfaceType;
            _lifetime = lifetime;
            _grpc = grpc;
            Overwrite = overwrite;
        }

        public Type InterfaceType => _interfaceType;
        public ServiceLifetime Lifetime { get => _lifetime; set => _lifetime = value; }
        public bool Grpc => _grpc;
        /// <summary>
        /// Replaces a registration of the same interface made earlier.
        /// </summary>
        public bool Overwrite { get; }
        /// <summary>
        /// The service needs the database, so it is registered only where one is configured.
        /// </summary>
        public bool RequiresDatabase { get; set; }
    }
}
