/*
 * Keeps one PowerShell notebook session for each pair of notebook and identity. It creates the
 * session lazily, replaces it when the notebook's revision changes, and closes it after twenty
 * idle minutes or on shutdown. ExecuteAsync gets a session through GetOrCreateAsync and runs the
 * code under a token linked to the caller, host shutdown, a five-minute cap and the session's own
 * lifetime. The dictionary is touched only under _gate, while each session's semaphore keeps its
 * creation and disposal from overlapping. Closing cancels the session's lifetime before taking
 * that semaphore, so anyone still waiting for it gives up.
 */
using System.Collections.Concurrent;
using System.Management.Automation.Runspaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Automation;

public sealed partial class NotebookSessionManager : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<NotebookSessionManager> _logger;
    /// <summary>
    /// Keyed by notebook id and identity id; every read and write of this dictionary happens inside
    /// lock (_gate).
    /// </summary>
    private readonly Dictionary<(long Notebook, long Identity), Session> _sessions = new();
    private readonly object _gate = new();
    /// <summary>
    /// Cancelled when the host stops or when CloseAll runs, which ends every wait and execution
    /// linked to it.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private bool _disposed;

    public NotebookSessionManager(IServiceScopeFactory scopes, ILogger<NotebookSessionManager> logger)
    {
        _scopes = scopes; _logger = logger;
    }

    public async Task<NotebookExecutionOutput> ExecuteAsync(Notebook notebook, Identity identity, IReadOnlyCollection<string> roles, string code, string securityContext, CancellationToken cancellationToken, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        // The five-minute limit covers getting or creating the session as well as running the
        // code.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token); timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var (powershell, lifetimeToken) = await GetOrCreateAsync(notebook, identity, roles, securityContext, timeout.Token).ConfigureAwait(false);
        // Linking the session lifetime lets a reset, a revision replacement or an idle sweep
        // cancel code that is already running.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, lifetimeToken);
        return await powershell.ExecuteAsync(code, securityContext, lifetime.Token, parameters).ConfigureAwait(false);
    }

    private async Task<(NotebookPowerShellSession Session, CancellationToken Lifetime)> GetOrCreateAsync(Notebook notebook, Identity identity, IReadOnlyCollection<string> roles, string securityContext, CancellationToken cancellationToken)
    {
        // A cached session built at revision "a" for a notebook now at "b" is removed here and
        // closed below, and a fresh session takes its key.
        var key = (notebook.Id, identity.Id); var revision = notebook.GetRevision(); Session? obsolete = null; bool created;
        Session session;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            cancellationToken.ThrowIfCancellationRequested();
            if (_sessions.TryGetValue(key, out var current) && current.Revision != revision) { _sessions.Remove(key); obsolete = current; }
            // created records whether this call added the entry, so only the creator tears the
            // entry down if its wait is cancelled.
            if (!_sessions.TryGetValue(key, out var existing)) { existing = new Session(revision); _sessions.Add(key, existing); created = true; } else created = false;
            session = existing;
        }
        // The old session is closed outside the lock because CloseAsync awaits that session's
        // semaphore.
        if (obsolete is not null) await CloseAsync(obsolete).ConfigureAwait(false);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, session.Lifetime.Token);
        // The wait ends early if the caller gives up or the session is closed by another path.
        try { await session.Gate.WaitAsync(lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (created) { Remove(key, session); await CloseAsync(session).ConfigureAwait(false); throw; }
        try
        {
            var powershell = session.PowerShell;
            if (powershell is null)
            {
                var initialized = false;
                try
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    powershell = await CreateAsync(notebook, roles, securityContext, lifetime.Token).ConfigureAwait(false);
                    // The shell is stored before the second check so the finally block below
                    // disposes it if cancellation arrived during creation.
                    session.PowerShell = powershell; lifetime.Token.ThrowIfCancellationRequested(); initialized = true;
                }
                finally
                {
                    // On failure the half-built session leaves the dictionary, its lifetime is
                    // cancelled so other waiters abandon it, and any shell is disposed.
                    if (!initialized) { Remove(key, session); session.Lifetime.Cancel(); session.PowerShell?.Dispose(); }
                }
            }
            lifetime.Token.ThrowIfCancellationRequested(); return (powershell, session.Lifetime.Token);
        }
        finally { session.Gate.Release(); }
    }

    /// <summary>
    /// Removes only if the key still maps to this exact Session, so a newer session stored under
    /// the same key by another call stays.
    /// </summary>
    private void Remove((long Notebook, long Identity) key, Session session) { lock (_gate) if (_sessions.TryGetValue(key, out var current) && ReferenceEquals(current, session)) _sessions.Remove(key); }

    public async Task ResetAsync(long notebook, long identity, CancellationToken cancellationToken)
    {
        // The entry is taken out under the lock, but the close happens outside it.
        Session? session; lock (_gate){ cancellationToken.ThrowIfCancellationRequested(); _sessions.Remove((notebook, identity), out session); }
        if (session is not null) await CloseAsync(session).ConfigureAwait(false);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Carries the host's stop signal into _shutdown, which every execution token is linked to.
        using var registration = stoppingToken.Register(_shutdown.Cancel);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // Sessions whose shell is still null are never swept, because the lifted
                // comparison with null is false; otherwise LastUsed older than twenty minutes
                // before now counts as idle.
                var idle = new List<Session>(); lock (_gate) foreach (var item in _sessions.ToArray()) if (item.Value.PowerShell?.LastUsed < DateTime.UtcNow.AddMinutes(-20)) { _sessions.Remove(item.Key); idle.Add(item.Value); }
                foreach (var old in idle) await CloseAsync(old).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { CloseAll(); }
    }

    private static async Task CloseAsync(Session session)
    {
        // Cancelling first stops pending gate waiters and running code; taking the gate afterwards
        // keeps disposal from overlapping creation.
        session.Lifetime.Cancel();
        await session.Gate.WaitAsync().ConfigureAwait(false);
        try { session.PowerShell?.Dispose(); } finally { session.Gate.Release(); }
    }

    private void CloseAll()
    {
        Session[] sessions;
        // Setting _disposed under the lock makes later GetOrCreateAsync calls throw
        // ObjectDisposedException instead of adding sessions.
        lock (_gate) { _disposed = true; sessions = _sessions.Values.ToArray(); _sessions.Clear(); }
        _shutdown.Cancel();
        // All lifetimes are cancelled before any blocking wait, so every session starts winding
        // down at once.
        foreach (var session in sessions) session.Lifetime.Cancel();
        foreach (var session in sessions) { session.Gate.Wait(); try { session.PowerShell?.Dispose(); } finally { session.Gate.Release(); } }
    }

    public override void Dispose() { CloseAll(); base.Dispose(); }
    /// <summary>
    /// Per-key state: the revision it was built for, the lazily created shell, a single-entry gate
    /// and a cancellation source for its lifetime.
    /// </summary>
    private sealed class Session(string revision) { public string Revision { get; } = revision; public NotebookPowerShellSession? PowerShell { get; set; } public SemaphoreSlim Gate { get; } = new(1, 1); public CancellationTokenSource Lifetime { get; } = new(); }
}
