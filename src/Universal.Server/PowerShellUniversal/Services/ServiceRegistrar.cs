/*
 * Scans assemblies for types marked with ServiceAttribute, records one registration per attribute,
 * and builds a process-wide table that maps "Service/Method" keys to GrpcResourcePermission
 * entries. RegisterAssembly must run before the AddServices and AddGrpc* extensions, because those
 * only enumerate registrations already stored in _assemblies. gRPC contracts are checked during
 * registration, so a contract method whose implementation has no permission attribute stops the
 * assembly from being recorded. Permission keys come from class method names and from protobuf-net
 * gRPC contract names, all held in one dictionary where the first entry written for a key is kept.
 * Lookups cut dotted gRPC service names down to their last segment so they match the cached keys.
 */
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.ComponentModel;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using ProtoBuf.Grpc.Configuration;
using PowerShellUniversal.Platform;
using PowerShellUniversal;
using System.Collections.Generic;
using ProtoBuf.Grpc.Server;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace PowerShellUniversal.Services
{
    /// <summary>
    /// One DI registration taken from a single ServiceAttribute; a type with several attributes
    /// yields several records, and Grpc marks the ones the gRPC mapping methods pick up.
    /// </summary>
    public record ServiceRegistration(Type InterfaceType, Type ImplementationType, ServiceLifetime Lifetime, bool Grpc);

    public static class ServiceRegistrar
    {
        /// <summary>
        /// Finds the single generic MapGrpcService&lt;T&gt;(IEndpointRouteBuilder) overload once;
        /// Single throws if there are zero or several matches, which surfaces as a type
        /// initialization failure on first use of the class.
        /// </summary>
        private static readonly MethodInfo MapGrpcService = typeof(GrpcEndpointRouteBuilderExtensions).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(method => method.Name == "MapGrpcService" && method.IsGenericMethodDefinition
                && method.GetGenericArguments().Length == 1 && method.GetParameters() is { Length: 1 } parameters && parameters[0]?.ParameterType == typeof(IEndpointRouteBuilder));
        /// <summary>
        /// Registrations keyed by source assembly; a key being present is what makes a second
        /// registration of the same assembly a no-op.
        /// </summary>
        private static readonly Dictionary<Assembly, List<ServiceRegistration>> _assemblies = new();
        /// <summary>
        /// Ordinal keys such as "Svc/Op", filled by both the class-name and gRPC caching paths;
        /// entries are only added, never replaced.
        /// </summary>
        private static readonly Dictionary<string, GrpcResourcePermission> _resourcePermissions = new(StringComparer.Ordinal);
        /// <summary>
        /// First permission segment of the first non-blank Permission policy found on a service
        /// class, keyed by the implementation type.
        /// </summary>
        private static readonly Dictionary<Type, string> _servicePermissionResourceNames = new();

        /// <summary>
        /// Returns null for types that were never registered or have no Permission attribute with a
        /// non-blank policy.
        /// </summary>
        public static string? GetServicePermissionResourceName(Type implementationType)
        {
            return _servicePermissionResourceNames.TryGetValue(implementationType, out var resourceName) ? resourceName : null;
        }

        public static string? GetResourcePermission(string serviceName, string methodName)
        {
            return GetGrpcResourcePermission(serviceName, methodName)?.Permission;
        }

        /// <summary>
        /// Both names must be non-null; the service name may be fully qualified, so "pkg.sub.Svc"
        /// with method "Get" looks up "Svc/Get", while the method name is used exactly as given.
        /// </summary>
        public static GrpcResourcePermission? GetGrpcResourcePermission(string serviceName, string methodName)
        {
            if (serviceName is null || methodName is null)
                return null;

            return _resourcePermissions.TryGetValue($"{NormalizeGrpcServiceName(serviceName)}/{methodName}", out var permission) ? permission : null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void RegisterAssembly(Assembly assembly)
        {
            // Servers started side by side in one process (tests) register at the same time.
            lock (_assemblies)
                RegisterAssemblyCore(assembly);
        }

        /// <summary>
        /// Validation runs before anything is added to _assemblies, so a throw leaves the assembly
        /// unrecorded and a later call scans it again; permissions cached for types handled before
        /// the throw remain.
        /// </summary>
        private static void RegisterAssemblyCore(Assembly assembly)
        {
            if (_assemblies.ContainsKey(assembly))
                return;

            // The same binder serves every type in the assembly, so Browsable(false) methods are
            // excluded from gRPC permission keys throughout the scan.
            var serviceBinder = new RegistrationGrpcServiceBinder();

            var types = assembly.GetTypes().Where(p => p.GetCustomAttributes(typeof(ServiceAttribute), false).Length > 0).ToList();
            var registrations = new List<ServiceRegistration>();

            foreach (var type in types)
            {
                var attributes = type.GetCustomAttributes(typeof(ServiceAttribute), false);

                foreach (ServiceAttribute attribute in attributes)
                {
                    if (attribute.Grpc)
                    {
                        ValidateGrpcServicePermissions(attribute.InterfaceType, type);

                        CacheGrpcPermissions(attribute.InterfaceType, type, serviceBinder);
                    }

                    registrations.Add(new ServiceRegistration(attribute.InterfaceType, type, attribute.Lifetime, attribute.Grpc));
                    // Runs once per attribute, but repeat passes for the same type add nothing
                    // because every insert is guarded by ContainsKey.
                    CachePermissions(type);
                }
            }

            _assemblies.Add(assembly, registrations);
        }

        private static void CachePermissions(Type service)
        {
            CachePermissions(service, service.Name);
        }

        /// <summary>
        /// Keys here use the plain type name, for example "MyService/Run", not a contract name.
        /// Resource attributes are cached first, then Permission, then PermissionNone, so for one
        /// method name the earliest kind wins, and overloads that share a name share one entry.
        /// </summary>
        private static void CachePermissions(Type service, string serviceName)
        {
            foreach (var method in service.GetMethods().Where(m => m.GetCustomAttributes<PermissibleResourceAttribute>(false).Count() != 0))
            {
                foreach (var resourceAttr in method.GetCustomAttributes<PermissibleResourceAttribute>(false))
                {
                    var resourceName = $"{serviceName}/{method.Name}";

                    if (!_resourcePermissions.ContainsKey(resourceName))
                        _resourcePermissions.Add(resourceName, CreateResourcePermission(method, resourceAttr));
                }
            }

            foreach (var method in service.GetMethods().Where(m => m.GetCustomAttributes<PermissionAttribute>(false).Count() != 0))
            {
                foreach (var permissionAttribute in method.GetCustomAttributes<PermissionAttribute>(false))
                {
                    var resourceName = $"{serviceName}/{method.Name}";

                    // Only the first qualifying Permission attribute seen for the type sets its
                    // resource name.
                    if (!string.IsNullOrWhiteSpace(permissionAttribute.Policy) && !_servicePermissionResourceNames.ContainsKey(service))
                    {
                        // Keeps the text before the first '/', trimmed; a policy resolving to
                        // "Apps/Read" stores "Apps", and a result with no usable segment stores
                        // nothing.
                        var permission = PermissionAttribute.GetPermissionsFromPolicy(permissionAttribute.Policy!)
                            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .FirstOrDefault();

                        if (!string.IsNullOrWhiteSpace(permission))
                            _servicePermissionResourceNames.Add(service, permission);
                    }

                    // Only a null policy is skipped here, so an empty or blank policy still
                    // produces a Fixed entry even though it set no resource name above.
                    if (permissionAttribute.Policy is not null && !_resourcePermissions.ContainsKey(resourceName))
                    {
                        _resourcePermissions.Add(resourceName, CreateFixedPermission(method, permissionAttribute));
                    }
                }
            }

            foreach (var method in service.GetMethods().Where(m => m.GetCustomAttributes<PermissionNoneAttribute>(false).Count() != 0))
            {
                var resourceName = $"{serviceName}/{method.Name}";

                if (!_resourcePermissions.ContainsKey(resourceName))
                    _resourcePermissions.Add(resourceName, GrpcResourcePermission.None);
            }
        }

        private static void CacheGrpcPermissions(Type interfaceType, Type implementationType, ProtoBuf.Grpc.Configuration.ServiceBinder serviceBinder)
        {
            // A fresh set per top-level contract stops interfaces reached through several
            // inheritance paths from being walked twice.
            CacheGrpcPermissions(interfaceType, implementationType, serviceBinder, new HashSet<Type>());
        }

        private static void CacheGrpcPermissions(Type interfaceType, Type implementationType, ProtoBuf.Grpc.Configuration.ServiceBinder serviceBinder, ISet<Type> processedContracts)
        {
            if (!processedContracts.Add(interfaceType))
                return;

            // Interfaces that the binder does not treat as service contracts, or that have a blank
            // name, add nothing themselves, but their parent interfaces are still visited below.
            if (serviceBinder.IsServiceContract(interfaceType, out var serviceName) && !string.IsNullOrWhiteSpace(serviceName))
            {
                // InterfaceMethods[i] and TargetMethods[i] are paired, so attributes are read from
                // the implementing method, not from the interface declaration; GetInterfaceMap
                // throws if the type does not implement this interface.
                var interfaceMap = implementationType.GetInterfaceMap(interfaceType);

                for (var i = 0; i < interfaceMap.InterfaceMethods.Length; i++)
                {
                    var interfaceMethod = interfaceMap.InterfaceMethods[i];

                    if (!serviceBinder.IsOperationContract(interfaceMethod, out var operationName) || string.IsNullOrWhiteSpace(operationName))
                        continue;

                    CacheGrpcPermission(serviceName, operationName, interfaceMap.TargetMethods[i]);
                }
            }

            // Each inherited interface is mapped against the same implementation type, so its
            // operations get keys under their own contract name.
            foreach (var parentInterface in interfaceType.GetInterfaces())
                CacheGrpcPermissions(parentInterface, implementationType, serviceBinder, processedContracts);
        }

        /// <summary>
        /// Follows the same order as the class-name path: resource attributes first, then
        /// Permission, then PermissionNone, with the first entry for a key kept.
        /// </summary>
        private static void CacheGrpcPermission(string serviceName, string operationName, MethodInfo implementationMethod)
        {
            serviceName = NormalizeGrpcServiceName(serviceName);

            foreach (var resourceAttr in implementationMethod.GetCustomAttributes<PermissibleResourceAttribute>(false))
            {
                var resourceName = $"{serviceName}/{operationName}";

                if (!_resourcePermissions.ContainsKey(resourceName))
                    _resourcePermissions.Add(resourceName, CreateResourcePermission(implementationMethod, resourceAttr));
            }

            foreach (var permissionAttribute in implementationMethod.GetCustomAttributes<PermissionAttribute>(false))
            {
                var resourceName = $"{serviceName}/{operationName}";

                if (permissionAttribute.Policy is not null && !_resourcePermissions.ContainsKey(resourceName))
                    _resourcePermissions.Add(resourceName, CreateFixedPermission(implementationMethod, permissionAttribute));
            }

            if (implementationMethod.GetCustomAttribute<PermissionNoneAttribute>(false) is not null)
            {
                var resourceName = $"{serviceName}/{operationName}";

                if (!_resourcePermissions.ContainsKey(resourceName))
                    _resourcePermissions.Add(resourceName, GrpcResourcePermission.None);
            }
        }

        /// <summary>
        /// "a.b.Svc" becomes "Svc"; a name with no dot is returned unchanged, and an empty name
        /// stays empty.
        /// </summary>
        private static string NormalizeGrpcServiceName(string serviceName)
        {
            return serviceName.Split('.').Last();
        }

        /// <summary>
        /// Adds every recorded registration, gRPC ones included, with the lifetime taken from its
        /// attribute; nothing is registered for assemblies not yet passed to RegisterAssembly.
        /// </summary>
        public static void AddServices(this Microsoft.Extensions.DependencyInjection.IServiceCollection serviceCollection)
        {
            var registrations = _assemblies.SelectMany(assembly => assembly.Value);

            foreach (var service in registrations)
            {
                serviceCollection.Add(new ServiceDescriptor(service.InterfaceType, service.ImplementationType, service.Lifetime));
            }
        }

        public static void AddGrpcServices(this IEndpointRouteBuilder builder)
        {
            var registrations = _assemblies
                .SelectMany(assembly => assembly.Value)
                .Where(m => m.Grpc);

            foreach (var service in registrations)
            {
                // A closed IModelService<T> is mapped by its interface type, so the endpoint is
                // built from the interface contract; every other service is mapped by its concrete
                // class.
                var grpcType = service.InterfaceType.IsGenericType && service.InterfaceType.GetGenericTypeDefinition() == typeof(IModelService<>)
                    ? service.InterfaceType
                    : service.ImplementationType;

                // Calls the generic extension through reflection; any exception it throws arrives
                // wrapped in TargetInvocationException.
                MapGrpcService.MakeGenericMethod(grpcType).Invoke(null, new object[] { builder });
            }
        }

        public static void AddGrpcServiceInterfaces(this IEndpointRouteBuilder builder)
        {
            var registrations = _assemblies
                .SelectMany(assembly => assembly.Value)
                .Where(m => m.Grpc);

            foreach (var service in registrations)
            {
                // Unlike AddGrpcServices, this always maps the interface type, whatever the
                // implementation is.
                MapGrpcService.MakeGenericMethod(service.InterfaceType).Invoke(null, new object[] { builder });
            }
        }

        /// <summary>
        /// Both the interface and the implementation type are resolved in the child container by
        /// asking the parent for the interface type, so the parent must have the interface
        /// registered, and resolving the concrete type yields the parent's interface instance.
        /// </summary>
        public static void AddGrpcServiceImplementations(this IServiceCollection serviceCollection, IServiceProvider parentServiceProvider)
        {
            var registrations = _assemblies.SelectMany(assembly => assembly.Value).Where(m => m.Grpc);

            foreach (var service in registrations)
            {
                serviceCollection.Add(new ServiceDescriptor(service.InterfaceType, _ => parentServiceProvider.GetRequiredService(service.InterfaceType), service.Lifetime));
                serviceCollection.Add(new ServiceDescriptor(service.ImplementationType, _ => parentServiceProvider.GetRequiredService(service.InterfaceType), service.Lifetime));
            }
        }

        public static void AddGrpcServices(this Grpc.Core.Server.ServiceDefinitionCollection serviceCollection, IServiceProvider serviceProvider, IEnumerable<Interceptor>? interceptors = null)
        {
            var generator = new Castle.DynamicProxy.ProxyGenerator();
            // Picks the five-parameter generic AddCodeFirst overload by count alone; the throw
            // below fires if the library has no such overload.
            var addCodeFirstNoInterceptors = typeof(ProtoBuf.Grpc.Server.ServiceDefinitionCollectionExtensions)
                .GetMethods().Where(m => m != null && m.Name == "AddCodeFirst" && m.IsGenericMethod).FirstOrDefault(m => m.GetParameters().Length == 5);

            if (addCodeFirstNoInterceptors == null)
                throw new NullReferenceException("Method is null");

            var serviceBinder = new UniversalServiceBinder();
            // Passing null for the marshaller factories leaves marshalling to the library's
            // defaults while the custom binder controls contract and operation naming.
            var binderConfig = BinderConfiguration.Create(null, serviceBinder);

            foreach (var assembly in _assemblies)
            {
                var registrations = assembly.Value.Where(m => m.Grpc);

                foreach (var registration in registrations)
                {
                    if (serviceBinder.IsServiceContract(registration.InterfaceType, out var serviceName))
                    {
                        // Caches under names produced by this binder; keys already stored at
                        // assembly registration are kept, so only names new to this binder add
                        // entries.
                        CacheGrpcPermissions(registration.InterfaceType, registration.ImplementationType, serviceBinder);

                        // The proxy has no target object; each call goes to a
                        // ServiceProviderInterceptor built from the provider and the contract
                        // type.
                        var proxy = generator.CreateInterfaceProxyWithoutTarget(registration.InterfaceType, new ServiceProviderInterceptor(serviceProvider, registration.InterfaceType));
                        // Arguments follow the overload's order: collection, proxy service, binder
                        // configuration, a null fourth argument, and the optional interceptors.
                        addCodeFirstNoInterceptors.MakeGenericMethod(registration.InterfaceType).Invoke(null, new object?[] { serviceCollection, proxy, binderConfig, null, interceptors });
                    }
                }
            }

        }

        /// <summary>
        /// Builds a template in which {0} is left for the resolved resource; Resource "Apps" with
        /// Access "Read" gives "Apps.{0}/Read". The resolver name defaults to "RequestResource"
        /// when the method has no GrpcResourceResolverAttribute.
        /// </summary>
        private static GrpcResourcePermission CreateResourcePermission(MethodInfo method, PermissibleResourceAttribute attribute)
        {
            var resourceResolver = method.GetCustomAttribute<GrpcResourceResolverAttribute>(false)?.Resolver ?? "RequestResource";
            var permissionCheck = method.GetCustomAttribute<GrpcFineGrainedPermissionAttribute>(false)?.PermissionCheck;

            return new GrpcResourcePermission(
                GrpcPermissionKind.Resource,
                $"{attribute.Resource}.{{0}}/{attribute.Access}",
                resourceResolver,
                permissionCheck);
        }

        /// <summary>
        /// Fixed entries carry the permission derived from the policy and no resolver; the
        /// fine-grained check, if any, comes from the same method's attribute.
        /// </summary>
        private static GrpcResourcePermission CreateFixedPermission(MethodInfo method, PermissionAttribute attribute)
        {
            var permissionCheck = method.GetCustomAttribute<GrpcFineGrainedPermissionAttribute>(false)?.PermissionCheck;

            return new GrpcResourcePermission(
                GrpcPermissionKind.Fixed,
                PermissionAttribute.GetPermissionsFromPolicy(attribute.Policy!),
                null,
                permissionCheck);
        }

        /// <summary>
        /// Only interfaces carrying System.ServiceModel's ServiceContractAttribute are checked; for
        /// an interface type GetMethods lists only its own declared methods.
        /// </summary>
        private static void ValidateGrpcServicePermissions(Type interfaceType, Type implementationType)
        {
            if (interfaceType.GetCustomAttribute<ServiceContractAttribute>() is null)
                return;

            var missingMethods = new List<string>();
            var interfaceMap = implementationType.GetInterfaceMap(interfaceType);
            var methodImplementations = interfaceMap.InterfaceMethods
                .Zip(interfaceMap.TargetMethods)
                .ToDictionary(p => p.First, p => p.Second);

            foreach (var method in interfaceType.GetMethods())
            {
                if (!methodImplementations.TryGetValue(method, out var implementationMethod))
                    continue;

                // Any one of Permission, PermissibleResource or PermissionNone counts, and
                // Browsable(false) is not considered here, so hidden operations still need one of
                // these.
                var hasPermissionAttribute = implementationMethod.GetCustomAttributes<PermissionAttribute>().Any() ||
                    implementationMethod.GetCustomAttributes<PermissibleResourceAttribute>().Any() ||
                    implementationMethod.GetCustomAttribute<PermissionNoneAttribute>() is not null;

                if (!hasPermissionAttribute)
                    missingMethods.Add($"  {implementationType.Name}.{implementationMethod.Name} (interface: {interfaceType.Name}.{method.Name})");
            }

            if (missingMethods.Count == 0)
                return;

            var sb = new StringBuilder();
            sb.AppendLine($"gRPC service '{implementationType.Name}' implementing '{interfaceType.Name}' has method(s) missing a [Permission] or [PermissibleResource] attribute:");
            foreach (var missing in missingMethods)
                sb.AppendLine(missing);

            // All offending methods are reported in one message, one per line, before the throw
            // aborts registration of the whole assembly.
            throw new InvalidOperationException(sb.ToString());
        }
    }

    /// <summary>
    /// Binder used while caching permissions: methods marked Browsable(false) are not operations,
    /// so they get no gRPC permission key.
    /// </summary>
    internal sealed class RegistrationGrpcServiceBinder : ServiceBinder
    {
        public override bool IsOperationContract(MethodInfo method, out string name)
        {
            if (method.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false)
            {
                name = string.Empty;
                return false;
            }

            var hasOperation = base.IsOperationContract(method, out var operationName);
            // A null name from the base binder becomes empty, which the caching loop treats as not
            // an operation.
            name = operationName ?? string.Empty;
            return hasOperation;
        }
    }
}
