/*
 * Runs an ordered chain of PowerShell middleware scripts around one operation, each script in a
 * runspace rented from the shared pool. RunMiddlewareAsync executes one script. When that script
 * calls $Next, Next runs the rest of the chain synchronously from inside the script, and the chain
 * ends in RunOperation, which stores the operation's result in _result for Run or RunAsync to
 * return. Legacy HTTP scripts instead run to completion, and the next stage starts afterwards
 * unless their first output is $false. After each script, Evaluate or EvaluateLegacy turns its
 * errors, timeout and use of $Next into a kept result, a logged error, or a thrown failure or
 * rejection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace PowerShellUniversal.Automation.Middleware;

/// <summary>
/// One instance serves one call of Run or RunAsync, because _result and the context's Middleware
/// and Outcome are changed as the chain proceeds.
/// </summary>
internal sealed class MiddlewareInvocation
{
    private readonly MiddlewareContext _context;
    private readonly IReadOnlyList<MiddlewareScript> _scripts;
    private readonly Func<CancellationToken, Task<object>> _operation;
    private readonly MiddlewareRunspacePool _pool;
    private readonly ILogger _logger;
    private readonly System.Threading.ExecutionContext _executionContext;
    /// <summary>
    /// Written only by RunOperation after the last script hands off; Run and RunAsync return it
    /// once the whole chain has unwound.
    /// </summary>
    private object _result;

    public MiddlewareInvocation(
        MiddlewareContext context,
        IReadOnlyList<MiddlewareScript> scripts,
        Func<CancellationToken, Task<object>> operation,
        MiddlewareRunspacePool pool,
        ILogger logger)
    {
        _context = context;
        _scripts = scripts;
        _operation = operation;
        _pool = pool;
        _logger = logger;

        // The operation runs under the caller's execution context so that it observes the
        // caller's AsyncLocal values.
        _executionContext = System.Threading.ExecutionContext.Capture();
    }

    /// <summary>
    /// Index 0 is read directly, so the script list must not be empty. Only the first script is
    /// awaited asynchronously; stages reached through $Next always run synchronously.
    /// </summary>
    public async Task<object> RunAsync ()
    {
        await RunMiddlewareAsync(0, false).ConfigureAwait(false);
        return _result;
    }

    /// <summary>
    /// Blocks the calling thread for the entire chain, including the operation.
    /// </summary>
    public object Run ()
    {
        RunMiddlewareAsync(0, true).GetAwaiter().GetResult();
        return _result;
    }

    /// <summary>
    /// Past the last script the operation itself runs and a completed task is returned; with two
    /// scripts, index 2 runs the operation.
    /// </summary>
    private Task RunNextAsync (int index, bool synchronous)
    {
        if (index < _scripts.Count)
        {
            return RunMiddlewareAsync(index, synchronous);
        }

        RunOperation();
        return Task.CompletedTask;
    }

    private async Task RunMiddlewareAsync (int index, bool synchronous)
    {
        var script = _scripts [index];

        using var feature = LogContext.Feature("Middleware");
        using var resource = LogContext.Resource(script.Name);
        using var scope = _logger.BeginScope(new Dictionary<string, object>
        {
            ["MiddlewareType"] = _context.Type.ToString(),
            ["CorrelationId"] = _context.CorrelationId,
        });

        // These checks run before a runspace is rented, so a malformed script fails without
        // holding pool capacity; Fail marks the outcome Failed.
        if (!script.IsLegacyHttp && !script.Parameters.HasNext)
        {
            throw Fail(script, "The script must declare a $Next parameter.");
        }

        if (script.Type != MiddlewareType.Http && !script.Parameters.HasContext)
        {
            throw Fail(script, "The script must declare a $Context parameter.");
        }

        _context.Middleware = script.Name;

        // The runspace stays rented until this script ends, including while downstream scripts run
        // through $Next, so each nesting level holds its own runspace.
        var state = new NextState();
        var runspace = _pool.Rent();
        Exception scriptException = null;
        IList<PSObject> output = null;

        try
        {
            using var ps = PowerShell.Create();
            ps.Runspace = runspace;

            // When the budget invokes this callback, BeginStop halts the running script, so the
            // invoke call below ends, normally with a stopped-pipeline exception that is caught
            // there.
            using var budget = new MiddlewareBudget(script.Timeout, _context.CancellationToken, () =>
            {
                ps.BeginStop(null, null);
            });

            // The $Next callback closes over this index, state and budget, so the downstream chain
            // resumes at index + 1 and can pause this script's budget.
            Prepare(ps, runspace, script, () => Next(index, script, state, budget));

            try
            {
                budget.Start();
                // Exceptions are held rather than rethrown here so that the runspace is returned
                // and the streams are logged first; Evaluate or EvaluateLegacy judges them
                // afterwards.
                output = synchronous ? ps.Invoke() : await ps.InvokeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                scriptException = exception;
            }
            finally
            {
                budget.Stop();
            }

            // Read after the budget stops so that evaluation can tell a timeout, a terminating
            // exception and non-terminating errors apart.
            state.TimedOut = budget.TimedOut;
            state.HadErrors = ps.HadErrors;
            state.FirstError = ps.Streams.Error.FirstOrDefault();

            LogStreams(ps);
        }
        finally
        {
            _pool.Return(runspace);
            // Downstream scripts overwrote the current middleware name, so it is set back to this
            // script before evaluation and logging.
            _context.Middleware = script.Name;
        }

        // Legacy scripts never receive $Next; the next stage runs only after the script has
        // finished and EvaluateLegacy allows it.
        if (script.IsLegacyHttp)
        {
            if (EvaluateLegacy(script, state, scriptException, output))
            {
                await RunNextAsync(index + 1, synchronous).ConfigureAwait(false);
            }

            return;
        }

        // A non-legacy script either called $Next during its run, so the rest of the chain has
        // already finished, or did not, in which case Evaluate throws.
        Evaluate(script, state, scriptException);
    }

    private void Prepare (PowerShell ps, Runspace runspace, MiddlewareScript script, Action next)
    {
        var session = runspace.SessionStateProxy;

        // The $Next script block reads the wrapper stored here, and the type lets code in the
        // runspace see which kind of middleware is running.
        session.SetVariable("__PSUMiddlewareRunning", _context.Type);
        session.SetVariable("__PSUMiddlewareNext", new MiddlewareNext(next));

        // With Stop, non-terminating errors in non-legacy scripts become terminating, so they
        // arrive as scriptException instead of only in the error stream.
        if (!script.IsLegacyHttp)
        {
            session.SetVariable("ErrorActionPreference",
                System.Management.Automation.ActionPreference.Stop);
        }

        // The second argument runs the script in its own local scope.
        ps.AddScript(script.ScriptBlock, true);

        if (script.Parameters.HasContext)
        {
            ps.AddParameter("Context", _context);
        }

        if (script.Parameters.HasNext && !script.IsLegacyHttp)
        {
            // Calling $Next in the script invokes the wrapper stored above, which calls Next for
            // this stage.
            ps.AddParameter("Next", ScriptBlock.Create("$__PSUMiddlewareNext.Invoke()"));
        }

        if (_context is HttpMiddlewareContext http)
        {
            // HttpContext is passed when the script declares it, or when the script has no param
            // block at all.
            if (script.Parameters.HasHttpContext || !script.Parameters.HasParamBlock)
            {
                ps.AddParameter("HttpContext", http.HttpContext);
            }
        }
    }

    /// <summary>
    /// Runs on the thread executing the script, so the rest of the chain runs synchronously and
    /// blocks that script. A downstream exception is recorded before it is rethrown into the
    /// script, so Evaluate still rethrows it even if the script catches it.
    /// </summary>
    private void Next (int index, MiddlewareScript script, NextState state, MiddlewareBudget budget)
    {
        if (state.NextCalled)
        {
            throw new InvalidOperationException("$Next can only be called once.");
        }

        // A script that has already set the outcome to Denied or Skipped cannot then let the
        // operation run.
        if (_context.Outcome is MiddlewareOutcome.Denied or MiddlewareOutcome.Skipped)
        {
            throw new InvalidOperationException("$Next cannot be called after the operation was denied or skipped.");
        }

        // Set before downstream runs so that a second call is refused even when the first call
        // failed.
        state.NextCalled = true;

        // Time spent waiting on the rest of the pipeline is not the currently running
        // middleware's own and must not count against its budget.
        budget.Pause();

        try
        {
            RunNextAsync(index + 1, true).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            state.DownstreamException = exception;
            throw;
        }
        finally
        {
            // The downstream pipeline changes the current middleware; restore it to this one.
            _context.Middleware = script.Name;
            budget.Resume();
        }
    }

    /// <summary>
    /// Runs the operation on the thread pool and blocks for its result. Capture returns null when
    /// flow is suppressed, and then the task starts without a restored context.
    /// </summary>
    private void RunOperation ()
    {
        Task<object> task = null;

        if (_executionContext is null)
        {
            task = Task.Run(() => _operation(_context.CancellationToken));
        }
        else
        {
            // A task started inside ExecutionContext.Run captures that context, so the operation
            // sees the caller's AsyncLocal values.
            System.Threading.ExecutionContext.Run(_executionContext, _ => task = Task.Run(() => _operation(_context.CancellationToken)), null);
        }

        try
        {
            _result = task.GetAwaiter().GetResult();
            _context.Result = _result;
            _context.Outcome = MiddlewareOutcome.Completed;
        }
        catch (Exception exception)
        {
            // The failure is recorded on the context and then rethrown with its original stack
            // trace, so upstream scripts see it through $Next.
            _context.Exception = exception;
            _context.Outcome = MiddlewareOutcome.Failed;
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    /// <summary>
    /// The order of checks matters: a downstream failure comes first, then a handed-off operation,
    /// then cancellation, timeout, script exception, and finally rejection.
    /// </summary>
    private void Evaluate (MiddlewareScript script, NextState state, Exception scriptException)
    {
        // A failure further down the pipeline is rethrown unchanged.
        if (state.DownstreamException is Exception downstreamException)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(downstreamException).Throw();
        }

        if (state.NextCalled)
        {
            // After $Next the operation has already run, so a script error is only logged. A
            // timeout message takes precedence over the exception text, which in turn takes
            // precedence over the first error record.
            if (scriptException != null || state.HadErrors)
            {
                var exception = scriptException ?? state.FirstError?.Exception;
                var message = state.TimedOut
                    ? TimeoutReason(script)
                    : scriptException != null
                        ? GetMessage(scriptException)
                        : state.FirstError?.ToString() ?? "Unknown error.";

                _logger.LogError(
                    exception,
                    "Middleware {Middleware} failed after the {MiddlewareType} operation completed. The operation result is kept. {Reason}",
                    script.Name,
                    _context.Type,
                    message);
            }

            return;
        }

        // A cancelled request is reported as cancelled rather than as a failure or a denial.
        _context.CancellationToken.ThrowIfCancellationRequested();

        // A timeout also raises an exception from the stopped script, so it is checked first and
        // is reported as a timeout rather than as that exception.
        if (state.TimedOut)
        {
            throw Fail(script, TimeoutReason(script), scriptException);
        }

        if (scriptException != null)
        {
            throw Fail(script, GetMessage(scriptException), scriptException);
        }

        // A script that finished cleanly without calling $Next rejects: Skipped if it set the
        // context outcome to Skipped, otherwise Denied.
        throw Reject(script, _context.Outcome == MiddlewareOutcome.Skipped
            ? MiddlewareOutcome.Skipped
            : MiddlewareOutcome.Denied);
    }

    /// <summary>
    /// Preserves the existing HTTP middleware conventions: a script can return $false to
    /// respond without invoking the route, and its errors are logged without stopping the route.
    /// </summary>
    private bool EvaluateLegacy (
        MiddlewareScript script,
        NextState state,
        Exception scriptException,
        IList<PSObject> output)
    {
        // Legacy errors do not stop the chain; they are logged and the next stage still runs.
        if (scriptException != null || state.HadErrors)
        {
            _logger.LogError(
                scriptException ?? state.FirstError?.Exception,
                "Error executing middleware {Middleware}",
                script.Name);

            return true;
        }

        // Only the first output object counts: output of $false, 'x' denies, while 'x', $false or
        // any non-boolean first value lets the route run.
        if ((output?.FirstOrDefault()?.BaseObject is bool allow) && allow == false)
        {
            if (_context is HttpMiddlewareContext http)
            {
                // Tells the HTTP side that the script has already produced the response.
                http.ResponseHandled = true;
            }

            throw Reject(script, MiddlewareOutcome.Denied);
        }

        return true;
    }

    /// <summary>
    /// Records Failed and the reason on the context, logs, and returns the exception so call sites
    /// read as throw Fail(...).
    /// </summary>
    private MiddlewareFailedException Fail (MiddlewareScript script, string reason, Exception innerException = null)
    {
        _context.Outcome = MiddlewareOutcome.Failed;
        _context.Reason = reason;

        _logger.LogError(
            innerException,
            "Middleware {Middleware} failed before the {MiddlewareType} operation ran: {Reason}",
            script.Name,
            _context.Type,
            reason);

        return new MiddlewareFailedException(_context.Type, script.Name, reason, innerException);
    }

    /// <summary>
    /// The logged and thrown reason is whatever is already on the context, which may be null.
    /// </summary>
    private MiddlewareRejectedException Reject (MiddlewareScript script, MiddlewareOutcome outcome)
    {
        _context.Outcome = outcome;

        _logger.LogWarning(
            "Middleware {Middleware} {Outcome} the {MiddlewareType} operation. {Reason}",
            script.Name,
            outcome,
            _context.Type,
            _context.Reason);

        return new MiddlewareRejectedException(_context.Type, script.Name, outcome, _context.Reason);
    }

    /// <summary>
    /// Warnings and information keep their levels; verbose and debug both go to Debug.
    /// </summary>
    private void LogStreams (PowerShell ps)
    {
        // Error output is reported when the invocation is evaluated.
        foreach (var record in ps.Streams.Warning)
        {
            _logger.LogWarning("{Message}", record.Message);
        }

        foreach (var record in ps.Streams.Information)
        {
            _logger.LogInformation("{Message}", record.MessageData);
        }

        foreach (var record in ps.Streams.Verbose)
        {
            _logger.LogDebug("{Message}", record.Message);
        }

        foreach (var record in ps.Streams.Debug)
        {
            _logger.LogDebug("{Message}", record.Message);
        }
    }

    /// <summary>
    /// Whole seconds only; a 0.4-second timeout reads "Timed out after 0 seconds."
    /// </summary>
    private static string TimeoutReason (MiddlewareScript script)
        => $"Timed out after {script.Timeout.TotalSeconds:0} seconds.";

    /// <summary>
    /// A RuntimeException whose ErrorRecord carries a different exception is reported with that
    /// inner exception's message.
    /// </summary>
    private static string GetMessage (Exception exception)
    {
        if (exception is RuntimeException runtime
            && runtime.ErrorRecord?.Exception is Exception inner
            && !ReferenceEquals(inner, exception))
        {
            return inner.Message;
        }

        return exception.Message;
    }

    /// <summary>
    /// Per-script state shared between the $Next callback and evaluation; a new instance is made
    /// for each script run.
    /// </summary>
    private sealed class NextState
    {
        public bool NextCalled { get; set; }
        public Exception DownstreamException { get; set; }
        public bool TimedOut { get; set; }
        public bool HadErrors { get; set; }
        public ErrorRecord FirstError { get; set; }
    }
}
