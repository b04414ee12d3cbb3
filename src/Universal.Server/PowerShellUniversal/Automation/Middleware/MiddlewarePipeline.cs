/*
 * Decides whether an operation runs through PowerShell middleware and, if it does, builds a
 * MiddlewareInvocation for it. Registered scripts are read from the database into an immutable
 * snapshot grouped by type, which is reused for ten seconds. Refresh marks the snapshot stale, and
 * a failed reload keeps the previous one. Begin guards every call: it refuses calls made from a
 * middleware runspace, checks cancellation and fills in the node name. Configuration-change
 * operations run inside an approval scope, and Dispose releases the runspace pool owned here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace PowerShellUniversal.Automation.Middleware;

public sealed class MiddlewarePipeline : IMiddlewarePipeline, IDisposable
{
    /// <summary>
    /// A snapshot loaded 11 seconds ago is stale and is reloaded; one loaded 10 seconds ago is
    /// still used.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(10);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MiddlewarePipeline> _logger;
    private readonly INodeNameService _nodeNameService;
    private readonly MiddlewareRunspacePool _pool;
    private readonly object _loadLock = new();
    /// <summary>
    /// Replaced whole and never changed in place, so GetScripts can read it without the lock.
    /// </summary>
    private Snapshot _snapshot;

    public MiddlewarePipeline (IServiceScopeFactory scopeFactory, ILogger<MiddlewarePipeline> logger, INodeNameService nodeNameService = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _nodeNameService = nodeNameService;
        _pool = new MiddlewareRunspacePool(logger);
    }

    /// <summary>
    /// May trigger a database reload when the snapshot is stale.
    /// </summary>
    public bool HasMiddleware (MiddlewareType type) => GetScripts(type).Count > 0;

    public async Task<T> InvokeAsync<T> (MiddlewareContext context, Func<CancellationToken, Task<T>> operation)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        var scripts = Begin(context);

        // The direct path also skips the node name and the configuration-change approval scope.
        if (scripts.Count == 0)
        {
            // Nothing is registered for this operation type, so the operation runs directly.
            return await operation(context.CancellationToken).ConfigureAwait(false);
        }

        var invocation = new MiddlewareInvocation(
            context,
            scripts,
            async ct => await RunOperationAsync(context, operation, ct).ConfigureAwait(false),
            _pool,
            _logger);

        // A result that is not a T comes back as default instead of throwing.
        return Cast<T>(await invocation.RunAsync().ConfigureAwait(false));
    }

    public Task InvokeAsync (MiddlewareContext context, Func<CancellationToken, Task> operation)
    {
        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        // The context null check happens in the generic overload; the wrapped operation always
        // returns null.
        return InvokeAsync<object>(context, async ct =>
        {
            await operation(ct).ConfigureAwait(false);
            return null;
        });
    }

    public T Invoke<T> (MiddlewareContext context, Func<T> operation)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        var scripts = Begin(context);

        if (scripts.Count == 0)
        {
            return operation();
        }

        var invocation = new MiddlewareInvocation(
            context,
            scripts,
            _ => Task.FromResult<object>(RunOperation(context, operation)),
            _pool,
            _logger);

        return Cast<T>(invocation.Run());
    }

    public void Refresh ()
    {
        lock (_loadLock)
        {
            // Setting LoadedAt to MinValue forces the next GetScripts to reload, while the old
            // scripts stay as a fallback if that reload fails; a null snapshot stays null.
            _snapshot = _snapshot is null ? null : _snapshot with { LoadedAt = DateTime.MinValue };
        }
    }

    public void Dispose () => _pool.Dispose();

    private IReadOnlyList<MiddlewareScript> Begin (MiddlewareContext context)
    {
        // An operation started from within a middleware runspace would run the middleware
        // pipeline again from inside itself. Refuse it outright.
        if (_pool.Owns(Runspace.DefaultRunspace))
        {
            throw new MiddlewareFailedException(
                context.Type,
                context.Middleware ?? string.Empty,
                $"A middleware cannot start a {context.Type} operation.",
                null);
        }

        context.CancellationToken.ThrowIfCancellationRequested();

        var scripts = GetScripts(context.Type);

        if (scripts.Count > 0)
        {
            // Filled only when middleware will run and no node is set yet; without the service it
            // stays null.
            context.Node ??= _nodeNameService?.GetNodeName();
        }

        return scripts;
    }

    private IReadOnlyList<MiddlewareScript> GetScripts (MiddlewareType type)
    {
        var snapshot = _snapshot;

        // Lock-free check; Load rechecks under the lock so that concurrent callers reload only
        // once.
        if (snapshot is null || DateTime.UtcNow - snapshot.LoadedAt > CacheDuration)
        {
            snapshot = Load();
        }

        return snapshot.Scripts.TryGetValue(type, out var scripts) ? scripts : Array.Empty<MiddlewareScript>();
    }

    private Snapshot Load ()
    {
        lock (_loadLock)
        {
            var existing = _snapshot;

            // Another caller may have reloaded while this one waited for the lock.
            if (existing != null && DateTime.UtcNow - existing.LoadedAt <= CacheDuration)
            {
                return existing;
            }

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();

                // Blank scripts are dropped, and scripts are ordered by Order and then by name
                // ignoring case, so "Alpha" runs before "beta" at equal Order; grouping keeps that
                // order, and types with no scripts are absent from the dictionary.
                var scripts = database.GetTable<PowerShellMiddleware>().Get()
                    .Where(m => !string.IsNullOrWhiteSpace(m.ScriptBlock))
                    .OrderBy(m => m.Order)
                    .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(m => new MiddlewareScript(m))
                    .GroupBy(s => s.Type)
                    .ToDictionary(g => g.Key, g => (IReadOnlyList<MiddlewareScript>) g.ToArray());

                // Scripts that fail to parse are only warned about and stay in the snapshot.
                foreach (var script in scripts.Values.SelectMany(s => s).Where(s => s.Parameters.ParseError != null))
                {
                    _logger.LogWarning(
                        "Middleware {Middleware} has a script that cannot be parsed: {Error}",
                        script.Name,
                        script.Parameters.ParseError);
                }

                _snapshot = new Snapshot(scripts, DateTime.UtcNow);
                return _snapshot;
            }
            catch (Exception exception) when (existing != null)
            {
                // A failed reload keeps the previously loaded middleware in effect.
                _logger.LogError(
                    exception,
                    "Failed to reload middleware. The previously loaded middleware remain in effect.");

                // Without a previous snapshot the filter does not match, and the load exception
                // reaches the caller. Stamping the current time delays the next retry by
                // CacheDuration.
                _snapshot = existing with { LoadedAt = DateTime.UtcNow };
                return _snapshot;
            }
        }
    }

    /// <summary>
    /// For T of int, a null result yields 0.
    /// </summary>
    private static T Cast<T> (object result) => result is T typed ? typed : default;

    private static async Task<T> RunOperationAsync<T> (
        MiddlewareContext context,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        if (context is not ConfigurationChangeMiddlewareContext configuration)
        {
            return await operation(cancellationToken).ConfigureAwait(false);
        }

        // The approval scope stays open across the awaited operation and is disposed when it
        // completes or throws.
        using var approval = ConfigurationChangeMiddlewareApproval.Enter(configuration);
        return await operation(cancellationToken).ConfigureAwait(false);
    }

    private static T RunOperation<T> (MiddlewareContext context, Func<T> operation)
    {
        if (context is not ConfigurationChangeMiddlewareContext configuration)
        {
            return operation();
        }

        using (ConfigurationChangeMiddlewareApproval.Enter(configuration))
        {
            return operation();
        }
    }

    /// <summary>
    /// Immutable, so Refresh and the failed-reload path copy it with a new LoadedAt instead of
    /// changing it.
    /// </summary>
    private sealed record Snapshot (IReadOnlyDictionary<MiddlewareType, IReadOnlyList<MiddlewareScript>> Scripts, DateTime LoadedAt);
}
