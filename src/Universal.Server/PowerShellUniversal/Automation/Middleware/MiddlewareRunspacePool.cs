/*
 * Keeps reusable, opened PowerShell runspaces for middleware scripts. Rent takes an idle runspace
 * that is still Opened, or else creates and opens a new one. Return resets a runspace and keeps it
 * idle, but disposes it instead when the pool is disposed or full, when the runspace is not
 * Opened, or when the reset fails. Every created runspace is tracked by InstanceId in _owned until
 * it is discarded. This lets Owns recognise pool runspaces and lets Dispose dispose all of them,
 * whether rented or idle.
 */
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Automation.Middleware;

internal sealed class MiddlewareRunspacePool : IDisposable
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Once this many runspaces are idle, further returns are disposed rather than kept.
    /// </summary>
    private const int MaxIdle = 16;
    private readonly ConcurrentBag<Runspace> _idle = [];
    private readonly ConcurrentDictionary<Guid, Runspace> _owned = [];
    private volatile bool _disposed;

    public MiddlewareRunspacePool(Microsoft.Extensions.Logging.ILogger logger)
    {
        _logger = logger;
    }

    public Runspace Rent()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        while (_idle.TryTake(out var runspace))
        {
            if (runspace.RunspaceStateInfo.State == RunspaceState.Opened)
                return runspace;
            // An idle runspace that is no longer Opened is disposed, and the loop tries the next
            // one.
            Discard(runspace);
        }
        return Create();
    }

    public void Return(Runspace runspace)
    {
        if (_disposed || _idle.Count >= MaxIdle || runspace.RunspaceStateInfo.State != RunspaceState.Opened)
        {
            Discard(runspace);
            return;
        }
        try
        {
            // Resetting the session state keeps the next renter from seeing state left by the
            // previous script.
            runspace.ResetRunspaceState();
        }
        catch (Exception ex) when (ex is InvalidRunspaceStateException or PSInvalidOperationException)
        {
            _logger.LogDebug(ex, "Discarding a middleware runspace that could not be reset.");
            Discard(runspace);
            return;
        }
        _idle.Add(runspace);
    }

    public bool Owns(Runspace? runspace) => runspace is not null && _owned.ContainsKey(runspace.InstanceId);

    public void Dispose()
    {
        _disposed = true;
        foreach (var runspace in _owned.Values)
            Discard(runspace);
    }

    private Runspace Create()
    {
        var runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());
        // ReuseThread runs each invocation on the runspace's single reused thread.
        runspace.ThreadOptions = PSThreadOptions.ReuseThread;
        runspace.Name = "PSU Middleware";
        runspace.Open();
        _owned[runspace.InstanceId] = runspace;
        return runspace;
    }

    private void Discard(Runspace runspace)
    {
        // The runspace is removed from _owned before disposing, so Owns reports false even if
        // Dispose throws.
        _owned.TryRemove(runspace.InstanceId, out _);
        try
        {
            runspace.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to dispose a middleware runspace.");
        }
    }
}
