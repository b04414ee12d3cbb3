using System;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal
{

    /// <summary>
    /// Represents an attribute that can be assigned to a class to register the type as a service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceAttribute : Attribute
    {
        /// <summary>
        /// The fields are set only in the constructor and exposed read-only, so an attribute's
        /// values cannot change after it is built.
        /// </summary>
        private Type _interfaceType;
        private ServiceLifetime _lifetime;
        private bool _grpc;

        /// <summary>
        /// Creates a new instance of ServiceAttribute with the specified service interface and service lifetime
        /// </summary>
        /// <param name="interfaceType">The service interface to register with.</param>
        /// <param name="lifetime">The service lifetime to be used when registering.</param>
        public ServiceAttribute(Type interfaceType, ServiceLifetime lifetime = ServiceLifetime.Transient, bool grpc = false)
        {
            _interfaceType = interfaceType;
            _lifetime = lifetime;
            _grpc = grpc;
        }

        /// <summary>
        /// Gets the interface type assigned to the attribute.
        /// </summary>
        public Type InterfaceType { get => _interfaceType; }
        /// <summary>
        /// Gets the service lifetime assigned to the attribute.
        /// </summary>
        public ServiceLifetime Lifetime { get => _lifetime; }
        /// <summary>
        /// Carries the grpc flag given to the constructor; false unless it is passed in.
        /// </summary>
        public bool Grpc { get => _grpc; }
    }
}
