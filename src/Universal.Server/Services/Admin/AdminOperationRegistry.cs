/*
 * Keeps a capped, in-memory record of admin operations. The record is filled only through
 * Complete, which stores an operation already marked succeeded and returns a copy of it. Get,
 * Cancel and WatchAsync all read the same dictionary, and every operation handed out is a clone,
 * so callers cannot change what is stored. A separate queue tracks insertion order so that the
 * oldest entries are dropped once more than Capacity are held.
 */
using System.Collections.Concurrent;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Bounded in-memory operation resource. The typed service implementations remain the synchronous execution
/// path; streaming adapters return one terminal snapshot until a longer-lived worker source is introduced.
/// </summary>
internal sealed class AdminOperationRegistry
{
    /// <summary>
    /// Maximum number of retained operations: inserting the 257th operation evicts the earliest id
    /// still in the queue.
    /// </summary>
    private const int Capacity = 256;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<string> _insertionOrder = new();

    internal Operation Complete(string kind, params ResourceRef[] resources)
    {
        var now = Timestamp.FromDateTime(DateTime.UtcNow);
        var operation = new Operation
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = kind,
            State = OperationState.Succeeded,
            Progress = 1,
            Phase = "completed",
            CreatedAt = now,
            CompletedAt = now,
            Result = new OperationResult()
        };
        operation.Result.Resources.AddRange(resources);
        Add(operation);
        return operation.Clone();
    }

    internal Operation? Get(string id) => _entries.TryGetValue(id, out var entry)
        ? entry.Operation.Clone()
        : null;

    internal Operation? Cancel(string id)
    {
        // Every stored operation is already complete, so cancelling a known id always fails with
        // FailedPrecondition. Returning null for an unknown id lets the caller report not-found.
        if (!_entries.ContainsKey(id)) return null;
        throw new RpcException(new Status(StatusCode.FailedPrecondition,
            "The operation has already completed."));
    }

    internal async Task WatchAsync(string id, ulong afterSequence,
        IServerStreamWriter<OperationEvent> stream, CancellationToken cancellationToken)
    {
        if (!_entries.TryGetValue(id, out var entry)) throw AdminGrpc.NotFound("Operation");
        // Entries start at sequence 1. A watcher with afterSequence 0 therefore gets the snapshot,
        // and one with afterSequence 1 gets a heartbeat. Either way the stored state is terminal,
        // so the loop ends after that single write.
        var sequence = afterSequence;
        while (!cancellationToken.IsCancellationRequested)
        {
            Operation snapshot;
            ulong currentSequence;
            // The lock keeps the sequence and the cloned snapshot consistent with each other.
            lock (entry)
            {
                currentSequence = entry.Sequence;
                snapshot = entry.Operation.Clone();
            }

            if (currentSequence > sequence)
            {
                sequence = currentSequence;
                await stream.WriteAsync(new OperationEvent { Sequence = sequence, Snapshot = snapshot },
                    cancellationToken);
            }
            else
            {
                await stream.WriteAsync(new OperationEvent
                {
                    Sequence = sequence,
                    Heartbeat = new StreamHeartbeat()
                }, cancellationToken);
            }

            if (snapshot.State is OperationState.Succeeded or OperationState.Failed or OperationState.Canceled)
            {
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
    }

    private void Add(Operation operation)
    {
        _entries[operation.Id] = new Entry(operation);
        _insertionOrder.Enqueue(operation.Id);
        // Eviction goes by insertion age only, not by how recently an id was read.
        while (_entries.Count > Capacity && _insertionOrder.TryDequeue(out var oldest))
        {
            _entries.TryRemove(oldest, out _);
        }
    }

    private sealed class Entry(Operation operation)
    {
        internal Operation Operation { get; } = operation;
        internal ulong Sequence { get; set; } = 1;
    }
}
