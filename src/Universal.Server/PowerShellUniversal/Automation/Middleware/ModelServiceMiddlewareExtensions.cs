/*
 * Wraps every registered IModelService<T> in ModelServiceMiddleware<T>, so creates, updates and
 * deletes can pass through the configuration-change pipeline while reads go straight to the
 * wrapped service. AddModelServiceMiddleware replaces each matching registration with a factory
 * that builds the original implementation and then wraps it, keeping the original lifetime. Only
 * registrations present when it runs are wrapped. The decorator asks ConfigurationChangeMiddleware
 * whether to intercept; if so, it builds a context and passes the inner call to the pipeline as
 * its continuation. GetUnderlyingModelService peels off IModelServiceDecorator layers to reach the
 * innermost service.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Automation.Middleware;

public static class ModelServiceMiddlewareExtensions
{
    /// <summary>
    /// Resolves the <b>IModelService</b> beneath any PSU service decorators (caching decoration,
    /// the change-middleware interceptor, and any other IModelServiceDecorator).
    /// </summary>
    public static object GetUnderlyingModelService(object modelService)
    {
        ArgumentNullException.ThrowIfNull(modelService);
        while (modelService is IModelServiceDecorator decorator)
            modelService = decorator.InnerService;
        return modelService;
    }

    public static IServiceCollection AddModelServiceMiddleware(this IServiceCollection services)
    {
        // The matches are copied with ToArray because the collection is modified in the loops
        // below.
        var descriptors = services.Where(descriptor => descriptor.ServiceType.IsGenericType &&
            descriptor.ServiceType.GetGenericTypeDefinition() == typeof(IModelService<>)).ToArray();
        // Originals are removed first, so resolving the service yields only the decorated
        // registration.
        foreach (var descriptor in descriptors)
            services.Remove(descriptor);

        foreach (var descriptor in descriptors)
        {
            // Each factory captures its own descriptor, and resolving the service builds a fresh
            // inner implementation on every resolution.
            services.Add(new ServiceDescriptor(descriptor.ServiceType,
                provider => Decorate(provider, descriptor), descriptor.Lifetime));
        }

        return services;
    }

    private static object Decorate(IServiceProvider provider, ServiceDescriptor descriptor)
    {
        // The inner service comes from the implementation type built through dependency injection,
        // else from the factory, else from the registered instance; if none yields one, the call
        // throws.
        var inner = descriptor.ImplementationType is not null
            ? ActivatorUtilities.CreateInstance(provider, descriptor.ImplementationType)
            : descriptor.ImplementationFactory?.Invoke(provider) ?? descriptor.ImplementationInstance
                ?? throw new InvalidOperationException($"No implementation is registered for {descriptor.ServiceType}.");
        // For example, IModelService<Schedule> gives ModelServiceMiddleware<Schedule>; inner is
        // passed explicitly, and the database, pipeline and accessor are resolved from the
        // provider.
        var model = descriptor.ServiceType.GetGenericArguments()[0];
        var decoratorType = typeof(ModelServiceMiddleware<>).MakeGenericType(model);
        return ActivatorUtilities.CreateInstance(provider, decoratorType, inner);
    }
}

internal sealed class ModelServiceMiddleware<T>(IModelService<T> inner, IDatabase database,
    IMiddlewarePipeline pipeline, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor) :
    IModelService<T>, IModelServiceDecorator, IDisposable, IAsyncDisposable where T : IModel
{
    object IModelServiceDecorator.InnerService => inner;

    public Task<T> CreateAsync(ModelOperationContext<T> context)
    {
        if (!ShouldIntercept(context.Item, ConfigurationChangeOperation.Create))
            return inner.CreateAsync(context);
        var middlewareContext = ConfigurationChangeMiddleware.CreateContext(httpContextAccessor,
            ConfigurationChangeOperation.Create, null, context.Item);
        // The continuation ignores its argument and runs the real create; whether it runs at all
        // is up to the pipeline.
        return pipeline.InvokeAsync(middlewareContext, _ => inner.CreateAsync(context));
    }

    public Task DeleteAsync(ModelOperationContext<T> context)
    {
        if (!ShouldIntercept(context.Item, ConfigurationChangeOperation.Delete))
            return inner.DeleteAsync(context);
        var middlewareContext = ConfigurationChangeMiddleware.CreateContext(httpContextAccessor,
            ConfigurationChangeOperation.Delete, context.Item, null);
        return pipeline.InvokeAsync(middlewareContext, _ => inner.DeleteAsync(context));
    }

    public Task<T> UpdateAsync(ModelOperationContext<T> context)
    {
        if (!ShouldIntercept(context.Item, ConfigurationChangeOperation.Update))
            return inner.UpdateAsync(context);
        // The stored item is loaded before the change to serve as the old value; it is null when
        // the lookup fails.
        var oldValue = FindExisting(context.Item.Id);
        var middlewareContext = ConfigurationChangeMiddleware.CreateContext(httpContextAccessor,
            ConfigurationChangeOperation.Update, oldValue, context.Item);
        return pipeline.InvokeAsync(middlewareContext, _ => inner.UpdateAsync(context));
    }

    public Task<T> Get(PowerShellUniversal.LongRequest id) => inner.Get(id);
    public Task<IEnumerable<T>> GetAll() => inner.GetAll();

    bool ShouldIntercept(IModel item, ConfigurationChangeOperation operation) =>
        ConfigurationChangeMiddleware.ShouldIntercept(pipeline, item, operation);

    public void Dispose()
    {
        // Disposal is forwarded to the wrapped service when it supports it.
        if (inner is IDisposable value)
            value.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (inner is IAsyncDisposable asyncValue)
            await asyncValue.DisposeAsync().ConfigureAwait(false);
        else if (inner is IDisposable value)
            value.Dispose();
    }

    /// <summary>
    /// Lookup failures of these three exception types give null, so the update still proceeds
    /// without an old value; other exceptions propagate.
    /// </summary>
    IModel? FindExisting(long id)
    {
        try
        {
            return database.GetTable<T>().Get(id);
        }
        catch (InvalidOperationException)
        {
        }
        catch (NotSupportedException)
        {
        }
        catch (KeyNotFoundException)
        {
        }
        return null;
    }
}
