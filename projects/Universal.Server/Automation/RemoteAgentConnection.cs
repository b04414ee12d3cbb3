using System.Collections.Concurrent;
using System.Threading.Channels;
using Daldevel.Psu.Agent.Protocol;

namespace PowerShellUniversal.Automation;

/// <summary>
/// One connected remote agent (one AgentControl.Connect stream). Messages for the agent are queued
/// on Outgoing, which the stream's writer drains; messages from the agent go through Dispatch,
/// which feeds the registered output streams and completes the process-started and
/// process-completed waits by correlation id. No service accepts agent connections yet.
/// </summary>
public sealed class RemoteAgentConnection
{
    private readonly Channel<ServerMessage> _outgoing = Channel.CreateUnbounded<ServerMessage>();
    private readonly ConcurrentDictionary<string, Channel<StreamData>> _streams = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ProcessStarted>> _started = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ProcessCompleted>> _completed = new();

    public RemoteAgentConnection(string agentId, string displayName, string os)
    {
        AgentId = agentId;
        DisplayName = displayName;
        Os = os;
    }

    public string AgentId { get; }

    public string DisplayName { get; }

    public string Os { get; }

    public string ConnectionId { get; } = Guid.NewGuid().ToString("N");

    public bool IsWindows => Os?.Contains("windows", StringComparison.OrdinalIgnoreCase) == true;

    public ChannelReader<ServerMessage> Outgoing => _outgoing.Reader;

    public ValueTask SendAsync(ServerMessage message, CancellationToken cancellationToken)
    {
        message.ConnectionId = ConnectionId;
        return _outgoing.Writer.WriteAsync(message, cancellationToken);
    }

    public bool TrySend(ServerMessage message)
    {
        message.ConnectionId = ConnectionId;
        return _outgoing.Writer.TryWrite(message);
    }

    public ChannelReader<StreamData> RegisterStream(string streamId)
    {
        return _streams.GetOrAdd(streamId, _ => Channel.CreateUnbounded<StreamData>()).Reader;
    }

    public Task<ProcessStarted> WaitForProcessStartedAsync(string correlationId, CancellationToken cancellationToken)
    {
        return Wait(_started, correlationId, cancellationToken);
    }

    public Task<ProcessCompleted> WaitForProcessCompletedAsync(string correlationId, CancellationToken cancellationToken)
    {
        return Wait(_completed, correlationId, cancellationToken);
    }

    /// <summary>
    /// Hands a message read from the agent's stream to whoever waits for it.
    /// </summary>
    public void Dispatch(AgentMessage message)
    {
        switch (message.PayloadCase)
        {
            case AgentMessage.PayloadOneofCase.ProcessStarted:
                Source(_started, message.ProcessStarted.CorrelationId).TrySetResult(message.ProcessStarted);
                break;
            case AgentMessage.PayloadOneofCase.ProcessCompleted:
                Source(_completed, message.ProcessCompleted.CorrelationId).TrySetResult(message.ProcessCompleted);
                break;
            case AgentMessage.PayloadOneofCase.StreamData:
                var stream = _streams.GetOrAdd(message.StreamData.StreamId, _ => Channel.CreateUnbounded<StreamData>());
                stream.Writer.TryWrite(message.StreamData);
                if (message.StreamData.EndOfStream)
                    CloseStream(message.StreamData.StreamId, null);
                break;
            case AgentMessage.PayloadOneofCase.StreamClosed:
                CloseStream(message.StreamClosed.StreamId, message.StreamClosed.Error ? new IOException(message.StreamClosed.Reason) : null);
                break;
        }
    }

    /// <summary>
    /// Ends the connection: nothing more is sent, and every wait and stream ends.
    /// </summary>
    public void Complete()
    {
        _outgoing.Writer.TryComplete();
        foreach (var stream in _streams.Keys)
            CloseStream(stream, null);
        foreach (var wait in _started.Values)
            wait.TrySetCanceled();
        foreach (var wait in _completed.Values)
            wait.TrySetCanceled();
    }

    private void CloseStream(string streamId, Exception error)
    {
        if (_streams.TryRemove(streamId, out var stream))
            stream.Writer.TryComplete(error);
    }

    private static TaskCompletionSource<T> Source<T>(ConcurrentDictionary<string, TaskCompletionSource<T>> waits, string correlationId)
    {
        return waits.GetOrAdd(correlationId, _ => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously));
    }

    private static async Task<T> Wait<T>(ConcurrentDictionary<string, TaskCompletionSource<T>> waits, string correlationId, CancellationToken cancellationToken)
    {
        try
        {
            return await Source(waits, correlationId).Task.WaitAsync(cancellationToken);
        }
        finally
        {
            waits.TryRemove(correlationId, out _);
        }
    }
}
