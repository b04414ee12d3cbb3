using System;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using ProtoBuf.Grpc;

namespace PowerShellUniversal.Automation;

public sealed partial class PtyTerminalManager
{
    /// <summary>
    /// Moves the shell's output into the session until the shell ends or the session is closed,
    /// then tears the transport down and marks the session (and its instance row) closed. A remote
    /// worker reports readiness with its reads.
    /// </summary>
    private async Task PumpAsync(Session session)
    {
        string? failure = null;
        var token = session.Lifetime.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                byte[] data;
                if (session.Local is not null)
                {
                    data = await session.Local.ReadAsync(token).ConfigureAwait(false);
                }
                else
                {
                    var response = await (session.Remote ?? throw new InvalidOperationException()).ReadPtyAsync(
                        new() { Authorization = session.Authorization }, new CallContext(new CallOptions(cancellationToken: token))).ConfigureAwait(false);
                    if (response.Ready) session.RemoteReady.TrySetResult(true);
                    data = response.Closed ? Array.Empty<byte>() : response.Data ?? Array.Empty<byte>();
                }
                if (data.Length == 0) break;
                lock (session.Sync)
                {
                    session.Output.Enqueue(new PtyTerminalOutput { Sequence = ++session.Sequence, Timestamp = DateTime.UtcNow, Data = data });
                    session.RetainedBytes += data.Length;
                    // The oldest output goes once the retained bytes pass the limit; readers behind
                    // it get a truncated page.
                    while (session.RetainedBytes > MaximumRetainedOutput && session.Output.Count > 1)
                        session.RetainedBytes -= session.Output.Dequeue().Data.Length;
                    Pulse(session);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (RpcException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            failure = "Terminal.PtyFailed";
            logger.LogWarning(exception, "Terminal {TerminalId} output failed.", session.Info.Id);
        }
        finally
        {
            session.Lifetime.Cancel();
            session.RemoteReady.TrySetCanceled();
            try { await DisposeTransportAsync(session).ConfigureAwait(false); }
            catch (Exception exception) { logger.LogDebug(exception, "Terminal {TerminalId} transport close failed.", session.Info.Id); }
            try { await MarkTerminatedAsync(session.Info).ConfigureAwait(false); }
            catch (Exception exception) { logger.LogWarning(exception, "Terminal {TerminalId} instance could not be marked terminated.", session.Info.Id); }
            authentication.Remove(session.SecurityContext);
            lock (session.Sync)
            {
                session.Info.Failure ??= failure;
                session.Info.Closed = true;
                Pulse(session);
            }
        }
    }
}
