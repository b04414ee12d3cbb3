/*
 * Runs a PowerShell remoting (PSRP) client session over a gRPC stream to a remote agent instead of
 * a local process or WSMan. The connection info holds the agent, stream and process settings and
 * builds a transport manager for each session. On create, the transport manager registers the
 * stream, starts a receive loop and sends a StartProcess message. It then installs a text writer
 * that turns outgoing PSRP text into StreamData messages; incoming StreamData is decoded from
 * UTF-8 and handed to the remoting base class. A set of flags guarded by one lock coordinates
 * close, cleanup and transport end, so the work that completes a close runs once whichever of them
 * comes first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Internal;
using System.Management.Automation.Remoting;
using System.Management.Automation.Remoting.Client;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Daldevel.Psu.Agent.Protocol;
using Google.Protobuf;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Automation
{
    internal sealed class RemoteAgentRunspaceConnectionInfo : RunspaceConnectionInfo
    {
        private readonly RemoteAgentConnection _connection;
        private readonly ILogger _logger;
        private readonly IReadOnlyDictionary<string, string> _metadata;

        /// <summary>
        /// Uses the same default arguments as the local process host in RemotingExecutionService,
        /// then delegates to the full constructor.
        /// </summary>
        public RemoteAgentRunspaceConnectionInfo(RemoteAgentConnection connection, string agentName, string correlationId, string streamId, string executable, string workingDirectory, IReadOnlyDictionary<string, string> metadata, ILogger logger)
            : this(connection, agentName, correlationId, streamId, executable, new[] { "-NoLogo", "-NoProfile", "-s" }, workingDirectory, metadata, logger)
        {
        }

        public RemoteAgentRunspaceConnectionInfo(RemoteAgentConnection connection, string agentName, string correlationId, string streamId, string executable, IReadOnlyList<string> arguments, string workingDirectory, IReadOnlyDictionary<string, string> metadata, ILogger logger)
        {
            _connection = connection;
            _metadata = metadata;
            _logger = logger;
            ComputerName = agentName;
            CorrelationId = correlationId;
            StreamId = streamId;
            Executable = executable;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string CorrelationId { get; }
        public string StreamId { get; }
        public string Executable { get; }
        public IReadOnlyList<string> Arguments { get; }
        public string WorkingDirectory { get; }
        public override string ComputerName { get; set; }
        public override PSCredential Credential { get; set; }
        /// <summary>
        /// Only the default mechanism is reported, and assigning any value throws.
        /// </summary>
        public override AuthenticationMechanism AuthenticationMechanism { get => AuthenticationMechanism.Default; set => throw new NotImplementedException(); }
        public override string CertificateThumbprint { get => string.Empty; set => throw new NotImplementedException(); }

        public override RunspaceConnectionInfo Clone()
        {
            // The clone shares the same agent connection, argument list and metadata dictionary,
            // and copies the credential across.
            return new RemoteAgentRunspaceConnectionInfo(_connection, ComputerName, CorrelationId, StreamId, Executable, Arguments, WorkingDirectory, _metadata, _logger) { Credential = Credential };
        }

        /// <summary>
        /// The session name is not used, and each call returns a new transport manager bound to
        /// this connection info.
        /// </summary>
        public override BaseClientSessionTransportManager CreateClientSessionTransportManager(Guid instanceId, string sessionName, PSRemotingCryptoHelper cryptoHelper)
        {
            return new RemoteAgentClientSessionTransportManager(this, instanceId, cryptoHelper);
        }

        /// <summary>
        /// Implements the client side of the PSRP transport over one agent stream: outgoing data
        /// goes through the writer, and incoming data comes from the receive loop.
        /// </summary>
        private sealed class RemoteAgentClientSessionTransportManager : ClientSessionTransportManagerBase
        {
            private readonly RemoteAgentRunspaceConnectionInfo _connectionInfo;
            /// <summary>
            /// Cancelled by CleanupConnection, which stops the receive loop and any pending data
            /// send that uses this token.
            /// </summary>
            private readonly CancellationTokenSource _cancellationTokenSource = new();
            private readonly object _syncObject = new();
            private Task _receiveTask;
            private RemoteAgentGrpcTextWriter _writer;
            /// <summary>
            /// Set once CloseAsync has run, so a later end of stream completes the close instead of
            /// being reported as a receive error.
            /// </summary>
            private bool _closeStarted;
            /// <summary>
            /// Makes sure CleanupConnection and CompleteClose run only once when CloseAsync and the
            /// receive loop both see the transport end.
            /// </summary>
            private bool _closeCompletionStarted;
            private bool _cleanedUp;
            /// <summary>
            /// Set when the receive loop stops or a close packet fails because the channel closed,
            /// so a close no longer tries to send anything.
            /// </summary>
            private bool _transportEnded;

            public RemoteAgentClientSessionTransportManager(RemoteAgentRunspaceConnectionInfo connectionInfo, Guid runspaceId, PSRemotingCryptoHelper cryptoHelper)
                : base(runspaceId, cryptoHelper)
            {
                _connectionInfo = connectionInfo;
            }

            public override void CreateAsync()
            {
                // If a close or cleanup has already started, nothing is registered or started.
                lock (_syncObject)
                {
                    if (_closeStarted || _cleanedUp)
                    {
                        return;
                    }

                    // The stream is registered and read before StartProcess is sent, so it has a
                    // reader by the time the agent can answer.
                    var incoming = _connectionInfo._connection.RegisterStream(_connectionInfo.StreamId);
                    var cancellationToken = _cancellationTokenSource.Token;
                    _receiveTask = Task.Run(() => ReceiveAsync(incoming, cancellationToken), cancellationToken);

                    _connectionInfo._logger.LogInformation("Starting remote agent PowerShell process {CorrelationId} on {AgentName} using gRPC stdio transport stream {StreamId}.", _connectionInfo.CorrelationId, _connectionInfo.ComputerName, _connectionInfo.StreamId);
                    var start = new StartProcess
                    {
                        CorrelationId = _connectionInfo.CorrelationId,
                        StreamId = _connectionInfo.StreamId,
                        Executable = _connectionInfo.Executable,
                        WorkingDirectory = _connectionInfo.WorkingDirectory,
                        Metadata = { ["transport"] = "psremoting-over-grpc-stdio" }
                    };

                    start.Arguments.AddRange(_connectionInfo.Arguments);
                    foreach (var item in _connectionInfo._metadata)
                    {
                        // Caller metadata is applied after the transport entry, so a caller key of
                        // "transport" replaces the default value.
                        start.Metadata[item.Key] = item.Value;
                    }

                    // This blocks inside the lock until the send finishes; if it throws, the
                    // exception leaves CreateAsync while the receive task is already running.
                    _connectionInfo._connection.SendAsync(new ServerMessage
                    {
                        RequestId = Guid.NewGuid().ToString("N"),
                        StartProcess = start
                    }, cancellationToken).AsTask().GetAwaiter().GetResult();

                    foreach (var item in _connectionInfo._metadata)
                    {
                        _connectionInfo._logger.LogDebug("Remote agent runspace metadata {Key}={Value} for {AgentName}.", item.Key, item.Value, _connectionInfo.ComputerName);
                    }

                    _writer = new RemoteAgentGrpcTextWriter(_connectionInfo._connection, _connectionInfo.StreamId, _connectionInfo.ComputerName, _connectionInfo._logger, cancellationToken);
                    // The writer must be installed before SendOneItem, because the base class
                    // sends queued PSRP data through it.
                    SetMessageWriter(_writer);
                    SendOneItem();
                }
            }

            public override void CloseAsync()
            {
                lock (_syncObject)
                {
                    // Repeated calls do nothing after the first.
                    if (_closeStarted)
                    {
                        return;
                    }

                    _closeStarted = true;
                    if (!_transportEnded)
                    {
                        try
                        {
                            // The base class sends the close packet through the writer and
                            // finishes the close when the agent responds or the transport ends.
                            base.CloseAsync();
                            return;
                        }
                        catch (ChannelClosedException ex)
                        {
                            _transportEnded = true;
                            _connectionInfo._logger.LogDebug(ex, "Failed to send remote agent PSRP close packet for {CorrelationId} because the agent connection ended.", _connectionInfo.CorrelationId);
                        }
                    }
                }

                // Reached when the transport had already ended or the close packet could not be
                // sent. It runs outside the lock so the client's error handler is not called while
                // the lock is held.
                CompleteCloseAfterTransportEnded();
            }

            private void CompleteCloseAfterTransportEnded()
            {
                lock (_syncObject)
                {
                    // The flag is set under the lock, but the cleanup and the event run outside
                    // it.
                    if (_cleanedUp || _closeCompletionStarted)
                    {
                        return;
                    }

                    _closeCompletionStarted = true;
                }

                CleanupConnection();
                CompleteClose();
            }

            protected override void CleanupConnection()
            {
                lock (_syncObject)
                {
                    if (_cleanedUp)
                    {
                        return;
                    }

                    _cleanedUp = true;
                    // Cancelling ends the receive loop silently, because its
                    // OperationCanceledException filter matches this token.
                    _cancellationTokenSource.Cancel();
                }

                try
                {
                    // Disposing the writer sends end-of-stream without a cancellation token, so
                    // the cancellation just requested does not block it. Failures are only logged,
                    // so cleanup always completes.
                    _writer?.Dispose();
                }
                catch (Exception ex)
                {
                    _connectionInfo._logger.LogDebug(ex, "Failed to close remote agent gRPC writer for {CorrelationId} during transport cleanup.", _connectionInfo.CorrelationId);
                }
            }

            protected override void Dispose(bool isDisposing)
            {
                if (isDisposing)
                {
                    // Cleanup comes first so the receive task is cancelled before it is awaited;
                    // otherwise waiting on it could block until the agent stops sending.
                    CleanupConnection();
                    try
                    {
                        // Only cancellation caused by this transport is swallowed; any other
                        // exception from the receive task propagates out of Dispose.
                        _receiveTask?.GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
                    {
                    }
                }

                base.Dispose(isDisposing);
                if (isDisposing)
                {
                    // The token source is disposed last, after the receive task that uses its
                    // token has finished.
                    _cancellationTokenSource.Dispose();
                }
            }

            private async Task ReceiveAsync(ChannelReader<StreamData> incoming, CancellationToken cancellationToken)
            {
                try
                {
                    // The loop ends on an end-of-stream item, on completion of the channel, or on
                    // cancellation.
                    await foreach (var item in incoming.ReadAllAsync(cancellationToken))
                    {
                        if (item.EndOfStream)
                        {
                            _connectionInfo._logger.LogDebug("Received remote agent gRPC stdio end-of-stream for {AgentName} on stream {StreamId}.", _connectionInfo.ComputerName, _connectionInfo.StreamId);
                            break;
                        }

                        // Each chunk is decoded by itself, so a multi-byte UTF-8 character split
                        // across two chunks would not be rebuilt.
                        HandleOutputDataReceived(item.Data.ToStringUtf8());
                    }

                    // An end-of-stream item and a completed channel are both reported as an
                    // EndOfStreamException.
                    ReportTransportError(new System.IO.EndOfStreamException());
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    ReportTransportError(ex);
                }
            }

            // The transport has ended: the client's close is finished by reporting the ended transport.
            private void CompleteClose() => RaiseErrorHandler(new TransportErrorOccuredEventArgs(new PSRemotingTransportException("The remote agent transport closed."), TransportMethodEnum.CloseShellOperationEx));

            /// <summary>
            /// Wraps the cause in a PSRemotingTransportException tagged with the transport
            /// operation, so the remoting client can tell which step failed.
            /// </summary>
            private void ReportTransportError(Exception exception, TransportMethodEnum method) => RaiseErrorHandler(new TransportErrorOccuredEventArgs(new PSRemotingTransportException(exception.Message, exception), method));

            /// <summary>
            /// Decides what an ended transport means. After cleanup it means nothing; during a
            /// close it finishes that close; otherwise it is reported to the client as a receive
            /// failure.
            /// </summary>
            private void ReportTransportError(Exception exception)
            {
                bool shouldCompleteClose;
                lock (_syncObject)
                {
                    _transportEnded = true;
                    if (_cleanedUp)
                    {
                        return;
                    }

                    shouldCompleteClose = _closeStarted;
                    if (!shouldCompleteClose)
                    {
                        _connectionInfo._logger.LogDebug(exception, "Remote agent gRPC runspace receive loop failed for {AgentName}.", _connectionInfo.ComputerName);
                        // The error handler is raised while the lock is held, so handlers run
                        // before any close that waits on this lock can start.
                        ReportTransportError(exception, TransportMethodEnum.ReceiveShellOutputEx);
                    }
                }

                if (shouldCompleteClose)
                {
                    CompleteCloseAfterTransportEnded();
                }
            }
        }

        /// <summary>
        /// Sends each non-empty write as one StreamData message, and sends an end-of-stream message
        /// when disposed.
        /// </summary>
        private sealed class RemoteAgentGrpcTextWriter : System.IO.TextWriter
        {
            private readonly RemoteAgentConnection _connection;
            private readonly string _streamId;
            private readonly string _agentName;
            private readonly ILogger _logger;
            private readonly CancellationToken _cancellationToken;
            /// <summary>
            /// Numbers the messages on this stream from zero, and end-of-stream takes the next
            /// number too. For example, two writes followed by dispose are sent as sequence 0, 1
            /// and 2.
            /// </summary>
            private ulong _sequence;
            private bool _disposed;

            public RemoteAgentGrpcTextWriter(RemoteAgentConnection connection, string streamId, string agentName, ILogger logger, CancellationToken cancellationToken)
            {
                _connection = connection;
                _streamId = streamId;
                _agentName = agentName;
                _logger = logger;
                _cancellationToken = cancellationToken;
            }

            public override Encoding Encoding => Encoding.UTF8;
            public override IFormatProvider FormatProvider => CultureInfo.InvariantCulture;

            public override void Write(char value)
            {
                Write(value.ToString());
            }

            public override void Write(char[] buffer, int index, int count)
            {
                Write(new string(buffer, index, count));
            }

            /// <summary>
            /// Null or empty text sends no message, so it takes no sequence number.
            /// </summary>
            public override void Write(string value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                Send(value, endOfStream: false);
            }

            /// <summary>
            /// A null line still sends a lone NewLine.
            /// </summary>
            public override void WriteLine(string value)
            {
                Send((value ?? string.Empty) + NewLine, endOfStream: false);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Guards against sending end-of-stream twice when the writer is disposed
                    // again.
                    if (_disposed)
                    {
                        return;
                    }

                    _disposed = true;
                    try
                    {
                        // Passes CancellationToken.None so the end-of-stream message is still
                        // attempted after cleanup has cancelled the transport token.
                        Send(string.Empty, endOfStream: true, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to send gRPC stdio end-of-stream to remote agent {AgentName} on stream {StreamId}.", _agentName, _streamId);
                    }
                }

                base.Dispose(disposing);
            }

            private void Send(string value, bool endOfStream)
            {
                Send(value, endOfStream, _cancellationToken);
            }

            private void Send(string value, bool endOfStream, CancellationToken cancellationToken)
            {
                if (!endOfStream)
                {
                    // Data messages wait for the send to finish and honour the transport token, so
                    // writing after cleanup throws instead of being queued.
                    _connection.SendAsync(new ServerMessage
                    {
                        RequestId = Guid.NewGuid().ToString("N"),
                        StreamData = new StreamData
                        {
                            StreamId = _streamId,
                            Sequence = _sequence++,
                            Data = ByteString.CopyFromUtf8(value),
                            EndOfStream = false
                        }
                    }, cancellationToken).AsTask().GetAwaiter().GetResult();
                    return;
                }

                // End-of-stream uses TrySend, which does not wait for the send, and its result is
                // not checked.
                _connection.TrySend(new ServerMessage
                {
                    RequestId = Guid.NewGuid().ToString("N"),
                    StreamData = new StreamData
                    {
                        StreamId = _streamId,
                        Sequence = _sequence++,
                        Data = ByteString.CopyFromUtf8(value),
                        EndOfStream = true
                    }
                });
            }
        }
    }
}
