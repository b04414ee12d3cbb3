// Stand-in for the Elsa workflow library, written from this code base's calls: service registration and features.
using Elsa.Features.Services;
using Elsa.Persistence.EFCore;
using Elsa.Persistence.EFCore.Modules.Management;
using Elsa.Persistence.EFCore.Modules.Runtime;
using Elsa.Workflows;
using Elsa.Workflows.Management;
using Elsa.Workflows.Management.Contracts;
using Elsa.Workflows.Management.Features;
using Elsa.Workflows.Management.Mappers;
using Elsa.Workflows.Runtime;
using Elsa.Workflows.Runtime.Features;
using Medallion.Threading;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elsa
{
    /// <summary>
    /// The MVC convention AddElsa adds for its HTTP API. The stand-in serves no HTTP API, so the
    /// convention changes nothing; hosts find it by name and may remove it.
    /// </summary>
    public sealed class ElsaFeaturesMvcOptionsConvention : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
        }
    }
}

namespace Elsa.Features.Services
{
    /// <summary>What the AddElsa callback configures.</summary>
    public interface IModule
    {
        IServiceCollection Services { get; }
        bool InstallDashboard { get; set; }
        IModule UseWorkflowManagement(Action<WorkflowManagementFeature>? configure = null);
        IModule UseWorkflowRuntime(Action<WorkflowRuntimeFeature>? configure = null);
        IModule ConfigureMvcOptions(Action<MvcOptions> configure);
    }

    internal sealed class ElsaModule(IServiceCollection services) : IModule
    {
        private WorkflowManagementFeature? _management;
        private WorkflowRuntimeFeature? _runtime;

        public IServiceCollection Services { get; } = services;
        public bool InstallDashboard { get; set; } = true;

        public IModule UseWorkflowManagement(Action<WorkflowManagementFeature>? configure = null)
        {
            configure?.Invoke(_management ??= new WorkflowManagementFeature());
            return this;
        }

        public IModule UseWorkflowRuntime(Action<WorkflowRuntimeFeature>? configure = null)
        {
            configure?.Invoke(_runtime ??= new WorkflowRuntimeFeature());
            return this;
        }

        public IModule ConfigureMvcOptions(Action<MvcOptions> configure)
        {
            Services.Configure(configure);
            return this;
        }

        internal void Apply()
        {
            Services.TryAddSingleton<IActivityRegistry, ActivityRegistry>();
            Services.TryAddSingleton<IActivityFactory, ActivityFactory>();
            Services.TryAddSingleton<IActivitySerializer, ActivitySerializer>();
            Services.TryAddEnumerable(ServiceDescriptor.Singleton<IActivityProvider, TypedActivityProvider>());
            Services.TryAddSingleton<IWorkflowGraphBuilder, WorkflowGraphBuilder>();
            Services.TryAddSingleton<VariableDefinitionMapper>();
            Services.TryAddSingleton<WorkflowDefinitionMapper>();

            // The runtime starts published definitions, so it brings the management feature along.
            if (_runtime != null)
                _management ??= new WorkflowManagementFeature();
            _management?.Apply(Services);
            _runtime?.Apply(Services);
        }
    }
}

namespace Elsa.Workflows.Management.Features
{
    public class WorkflowManagementFeature
    {
        internal EFCorePersistenceOptions? Persistence { get; set; }

        internal void Apply(IServiceCollection services)
        {
            if (Persistence != null)
                services.AddSingleton<IDbContextFactory<ManagementElsaDbContext>>(
                    new ElsaDbContextFactory<ManagementElsaDbContext>(Persistence, (options, schema) => new ManagementElsaDbContext(options, schema)));

            services.TryAddSingleton<WorkflowDefinitionService>();
            services.TryAddSingleton<IWorkflowDefinitionPublisher>(sp => sp.GetRequiredService<WorkflowDefinitionService>());
            services.TryAddSingleton<IWorkflowDefinitionManager>(sp => sp.GetRequiredService<WorkflowDefinitionService>());
            services.TryAddSingleton<IWorkflowDefinitionCacheManager>(sp => sp.GetRequiredService<WorkflowDefinitionService>());
            services.TryAddSingleton<IWorkflowDefinitionStore>(sp => sp.GetRequiredService<WorkflowDefinitionService>());
            services.TryAddSingleton<WorkflowInstanceManager>();
            services.TryAddSingleton<IWorkflowInstanceManager>(sp => sp.GetRequiredService<WorkflowInstanceManager>());
        }
    }
}

namespace Elsa.Workflows.Runtime.Features
{
    public class WorkflowRuntimeFeature
    {
        /// <summary>Gives the lock provider that serializes publishing between nodes sharing the database.</summary>
        public Func<IServiceProvider, IDistributedLockProvider>? DistributedLockProvider { get; set; }

        internal EFCorePersistenceOptions? Persistence { get; set; }

        internal void Apply(IServiceCollection services)
        {
            if (Persistence != null)
                services.AddSingleton<IDbContextFactory<RuntimeElsaDbContext>>(
                    new ElsaDbContextFactory<RuntimeElsaDbContext>(Persistence, (options, schema) => new RuntimeElsaDbContext(options, schema)));
            if (DistributedLockProvider != null)
                services.AddSingleton(DistributedLockProvider);

            services.TryAddSingleton<ActivityExecutionStore>();
            services.TryAddSingleton<IActivityExecutionStore>(sp => sp.GetRequiredService<ActivityExecutionStore>());
            services.TryAddSingleton<IWorkflowStarter, WorkflowStarter>();
        }
    }
}

namespace Elsa.Extensions
{
    public static class ElsaServiceCollectionExtensions
    {
        public static IServiceCollection AddElsa(this IServiceCollection services, Action<IModule>? configure = null)
        {
            services.Configure<MvcOptions>(options => options.Conventions.Add(new ElsaFeaturesMvcOptionsConvention()));
            var module = new ElsaModule(services);
            configure?.Invoke(module);
            module.Apply();
            return services;
        }

        /// <summary>Adds an activity type to the registry (type name: its full CLR name; one input per Input&lt;T&gt; property).</summary>
        public static IServiceCollection AddActivity<T>(this IServiceCollection services) where T : IActivity
        {
            services.AddSingleton(new ActivityTypeRegistration(typeof(T)));
            return services;
        }
    }

    public static class TriggerServiceCollectionExtensions
    {
        /// <summary>
        /// Adds to the registry each concrete activity type of the assembly that is a trigger (starts
        /// workflows when an event passes its filter).
        /// </summary>
        public static IServiceCollection AddFilterBasedTriggersFromAssembly(this IServiceCollection services, System.Reflection.Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false } && typeof(ITrigger).IsAssignableFrom(t)))
                services.AddSingleton(new ActivityTypeRegistration(type));
            return services;
        }
    }

    public static class DictionaryExtensions
    {
        /// <summary>Gets the value of the key when it is present and of the type asked for.</summary>
        public static bool TryGetValue<T>(this IDictionary<string, object> dictionary, string key, out T value)
        {
            if (dictionary.TryGetValue(key, out var item) && item is T typed)
            {
                value = typed;
                return true;
            }

            value = default!;
            return false;
        }
    }
}

namespace Elsa.Expressions.JavaScript.ActivityProviders
{
    /// <summary>The stand-in has no JavaScript expressions; callers import this namespace only.</summary>
    internal static class JavaScriptExpressions
    {
    }
}
