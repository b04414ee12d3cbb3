/*
 * Exposes dependency-injected services as code-first gRPC services. The static constructor
 * collects the interface types whose ServiceAttribute has Grpc set, from the assembly that holds
 * PlatformServices. AddGrpcServices then registers, for each interface, a Castle proxy with no
 * target. Every call on that proxy resolves the real service from the IServiceProvider and invokes
 * the same method on it through reflection.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;
using System.Runtime.CompilerServices;
using ProtoBuf.Grpc.Server;
using Grpc.Core;
using ProtoBuf;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Client;
using Universal.Server.Services;
using UniversalAutomation;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using ProtoBuf.Grpc.Configuration;
using Universal.Common;
using Grpc.Net.Client;

namespace Universal.Server.Utilities
{
    public class ServiceProviderInterceptor : IInterceptor
    {
        private IServiceProvider _serviceProvider;

        private Type _type;

        public ServiceProviderInterceptor(IServiceProvider serviceProvider, Type type)
        {
            _serviceProvider = serviceProvider;
            _type = type;
        }

        private static List<Type> _serviceTypes;
        public static void AddGrpcServices(Grpc.Core.Server.ServiceDefinitionCollection serviceCollection, IServiceProvider serviceProvider)
        {
            var generator = new ProxyGenerator();

            _serviceTypes.ForEach(service =>
            {
                var target = generator.CreateInterfaceProxyWithoutTarget(service, new ServiceProviderInterceptor(serviceProvider, service));

                // Closes the generic AddCodeFirst over the interface type. The two trailing nulls
                // fill its remaining parameters.
                var method = baseMethod.MakeGenericMethod(service);
                method.Invoke(null, new object[] { serviceCollection, target, null, null });
            });
        }

        /// <summary>
        /// Runs once before the first use of this class, so _serviceTypes and baseMethod are set
        /// before AddGrpcServices reads them. A type with several Grpc attributes adds several
        /// interfaces, and a repeated interface is added again.
        /// </summary>
        static ServiceProviderInterceptor()
        {
            _serviceTypes = new List<Type>();
            // Takes the first public generic method named AddCodeFirst. If there is none, this is
            // null and AddGrpcServices fails at MakeGenericMethod.
            baseMethod = typeof(ProtoBuf.Grpc.Server.ServiceDefinitionCollectionExtensions).GetMethods().FirstOrDefault(m => m.Name == "AddCodeFirst" && m.IsGenericMethod);

            var types = typeof(PlatformServices).Assembly.GetTypes().Where(p => p.GetCustomAttributes(typeof(ServiceAttribute), false).Length > 0).ToList();
            types.ForEach(p =>
            {
                var attributes = p.GetCustomAttributes(typeof(ServiceAttribute), false).OfType<ServiceAttribute>();
                foreach (var att in attributes)
                {
                    if (att.Grpc)
                    {
                        _serviceTypes.Add(att.InterfaceType);
                    }
                }
            });
        }
        private static MethodInfo baseMethod;

        public void Intercept(IInvocation invocation)
        {
            // The service is resolved again on every call, so the container's lifetime for that
            // service applies to each gRPC call.
            var service = _serviceProvider.GetService(_type);
            if (service == null)
            {
                throw new InvalidOperationException($"Service of type {invocation.TargetType} not found.");
            }

            // Reflection wraps any exception thrown by the service in a TargetInvocationException.
            invocation.ReturnValue = invocation.Method.Invoke(service, (object[])invocation.Arguments);
        }
    }
}
