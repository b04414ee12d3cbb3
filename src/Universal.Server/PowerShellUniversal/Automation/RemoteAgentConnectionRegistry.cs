/*
 * Tracks the remote agents connected to this node in a case-insensitive in-memory map. It also
 * records which node and connection own each agent in a Hangfire storage hash, so ownership is
 * visible across nodes. RegisterAsync takes a distributed lock on the agent's key, inserts or
 * updates the agent's Computer row and tags, writes the owner hash, and replaces any earlier local
 * connection. RemoveAsync undoes this only when the stored ConnectionId still matches the
 * connection being removed. A stale disconnect therefore cannot wipe out a newer registration.
 * HasCurrentConnection checks that the in-memory map and the shared hash agree.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Daldevel.Psu.Agent.Protocol;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace PowerShellUniversal.Automation;

public partial class RemoteAgentConnectionRegistry
{
    private readonly IServiceScopeFactory serviceScopeFactory;
    private readonly JobStorage jobStorage;
    private readonly INodeNameService nodeNameService;
    private readonly ILogger<RemoteAgentConnectionRegistry> logger;
    /// <summary>
    /// The comparer ignores case, matching GetStorageKey, which upper-cases the id. "Agent1" and
    /// "AGENT1" therefore share one entry and one storage key.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteAgentConnection> _connections = new(StringComparer.OrdinalIgnoreCase);

    public RemoteAgentConnectionRegistry(
        IServiceScopeFactory serviceScopeFactory,
        JobStorage jobStorage,
        INodeNameService nodeNameService,
        ILogger<RemoteAgentConnectionRegistry> logger)
    {
        this.serviceScopeFactory = serviceScopeFactory;
        this.jobStorage = jobStorage;
        this.nodeNameService = nodeNameService;
        this.logger = logger;
    }

    public async Task<RemoteAgentConnection> RegisterAsync(RegisterAgent registration, CancellationToken cancellationToken)
    {
        RemoteAgentConnection connection;

        using var scope = serviceScopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
        // A blank AgentId falls back to DisplayName. If both are blank, registration fails.
        var agentId = string.IsNullOrWhiteSpace(registration.AgentId) ? registration.DisplayName : registration.AgentId;
        if (string.IsNullOrWhiteSpace(agentId))
            throw new InvalidOperationException("Agent registration did not include an agent id or display name.");

        var nodeName = nodeNameService.GetNodeName();
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeName);
        var storageKey = GetStorageKey(agentId);

        using var storageConnection = jobStorage.GetConnection();
        // The lock is held until the method returns, so the database upsert, the hash write and
        // the map swap happen together for this agent. It waits up to 30 seconds.
        using var ownershipLock = storageConnection.AcquireDistributedLock(storageKey, TimeSpan.FromSeconds(30));

        connection = new RemoteAgentConnection(agentId, registration.DisplayName, registration.Os);
        await UpsertComputerAsync(db, connection, registration, cancellationToken);

        storageConnection.SetRangeInHash(storageKey, new Dictionary<string, string>
        {
            ["Node"] = nodeName,
            ["ConnectionId"] = connection.ConnectionId
        });

        // If the agent already had a local connection, that one is completed and replaced by the
        // new one.
        _connections.AddOrUpdate(
            agentId,
            connection,
            (_, existing) =>
            {
                existing.Complete();
                return connection;
            });

        logger.LogInformation(
            "Remote PSU agent {AgentId} registered with connection {ConnectionId} on node {NodeName}.",
            connection.AgentId,
            connection.ConnectionId,
            nodeName);

        return connection;
    }

    public RemoteAgentConnection? GetConnection(string agentId)
    {
        return string.IsNullOrWhiteSpace(agentId)
            ? null
            : _connections.GetValueOrDefault(agentId);
    }

    /// <summary>
    /// Reads the owning node from shared storage, so the result can name another node. Returns null
    /// when the id is blank or no hash exists.
    /// </summary>
    internal string? GetConnectedNode(string agentId)
    {
        if (string.IsNullOrWhiteSpace(agentId))
            return null;

        using var storageConnection = jobStorage.GetConnection();
        var entries = storageConnection.GetAllEntriesFromHash(GetStorageKey(agentId));
        return entries != null && entries.TryGetValue("Node", out var node) ? node : null;
    }

    /// <summary>
    /// True only when this node holds a connection, the hash names this node and the same
    /// ConnectionId, and the map still holds that exact object. For example, if the agent
    /// re-registered on another node, the stored Node differs and this returns false.
    /// </summary>
    internal bool HasCurrentConnection(string agentId)
    {
        var connection = GetConnection(agentId);
        if (connection is null)
            return false;

        using var storageConnection = jobStorage.GetConnection();
        var entries = storageConnection.GetAllEntriesFromHash(GetStorageKey(connection.AgentId));
        return entries != null &&
            entries.TryGetValue("Node", out var node) &&
            entries.TryGetValue("ConnectionId", out var connectionId) &&
            string.Equals(node, nodeNameService.GetNodeName(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(connectionId, connection.ConnectionId, StringComparison.Ordinal) &&
            ReferenceEquals(GetConnection(connection.AgentId), connection);
    }

    /// <summary>
    /// Polls only the local map, every 250 ms, until the deadline. With a 1 s timeout that is about
    /// four checks. A zero or negative timeout throws TimeoutException without checking, and
    /// cancellation ends the wait by throwing from Task.Delay.
    /// </summary>
    public async Task<RemoteAgentConnection> WaitForConnectionAsync(string agentId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var connection = GetConnection(agentId);
            if (connection is not null)
                return connection;

            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }

        throw new TimeoutException($"Timed out waiting {timeout} for container agent {agentId} to connect.");
    }

    public async Task RemoveAsync(RemoteAgentConnection connection, CancellationToken cancellationToken)
    {
        // Removes the entry only if it still maps to this connection. The connection is completed
        // either way.
        var removed = _connections.TryRemove(new KeyValuePair<string, RemoteAgentConnection>(connection.AgentId, connection));
        connection.Complete();

        // A newer registration replaced this connection locally, so the newer one owns the stored
        // state and nothing more is done.
        if (!removed)
            return;

        var storageKey = GetStorageKey(connection.AgentId);
        using var storageConnection = jobStorage.GetConnection();
        using var ownershipLock = storageConnection.AcquireDistributedLock(storageKey, TimeSpan.FromSeconds(30));

        // If the hash is gone or holds another ConnectionId, a later registration owns the agent,
        // possibly on another node, so the Computer row and hash are left alone.
        var entries = storageConnection.GetAllEntriesFromHash(storageKey);
        if (entries == null || !entries.TryGetValue("ConnectionId", out var storedConnectionId) ||
            !string.Equals(storedConnectionId, connection.ConnectionId, StringComparison.Ordinal))
        {
            return;
        }

        using var scope = serviceScopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IDatabase>();
        // Only Container-type rows are touched.
        var computer = await db.GetTable<Computer>().FirstOrDefaultAsync(m => m.Name == connection.AgentId && m.Type == ComputerType.Container);

        if (computer is not null)
        {
            // Ephemeral container agents are deleted. Other agents stay, marked Unknown with a
            // fresh heartbeat.
            if (IsTemporaryContainerAgent(connection.AgentId))
            {
                await db.GetTable<Computer>().DeleteAsync(computer);
            }
            else
            {
                computer.Status = ComputerStatus.Unknown;
                computer.HeartBeat = DateTime.UtcNow;
                await db.GetTable<Computer>().UpdateAsync(computer, nameof(Computer.Status), nameof(Computer.HeartBeat));
            }
        }

        // The hash is removed last, still under the lock.
        using var transaction = storageConnection.CreateWriteTransaction();
        transaction.RemoveHash(storageKey);
        transaction.Commit();
    }

    /// <summary>
    /// For example, "agent1" is upper-cased to "AGENT1" and hashed with SHA-256. The digest becomes
    /// 64 uppercase hex characters after "psu:agent:". The key's format is fixed regardless of the
    /// id's content or length.
    /// </summary>
    private static string GetStorageKey(string agentId)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(agentId.ToUpperInvariant());
        var hash = SHA256.HashData(bytes);
        return $"psu:agent:{Convert.ToHexString(hash)}";
    }

    /// <summary>
    /// Matches "psu-container-" followed by a digits-only number, a dash and a 32-hex-digit Guid
    /// with no hyphens, for example "psu-container-123-" plus a Guid in "N" format. The last dash
    /// splits the two parts. A dash at the start or end of the suffix leaves an empty part and
    /// returns false.
    /// </summary>
    internal static bool IsTemporaryContainerAgent(string agentId)
    {
        const string prefix = "psu-container-";
        if (!agentId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        var suffix = agentId[prefix.Length..];
        var separator = suffix.LastIndexOf('-');
        if (separator <= 0 || separator == suffix.Length - 1)
            return false;

        var created = suffix[..separator];
        var instance = suffix[(separator + 1)..];
        // NumberStyles.None rejects signs, whitespace and separators, so only plain digits parse.
        return long.TryParse(created, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _) &&
            Guid.TryParseExact(instance, "N", out _);
    }

    /// <summary>
    /// Looks up the row by Name alone, so an existing row of any type is converted to Container.
    /// ReadOnly is set only when a row is inserted. Cancellation is checked only on entry.
    /// </summary>
    private async Task UpsertComputerAsync(IDatabase database, RemoteAgentConnection connection, RegisterAgent registration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var computer = await database.GetTable<Computer>().FirstOrDefaultAsync(m => m.Name == connection.AgentId);
        if (computer is null)
        {
            computer = await database.GetTable<Computer>().InsertAsync(new Computer
            {
                Name = connection.AgentId,
                HeartBeat = DateTime.UtcNow,
                Status = ComputerStatus.Online,
                Type = ComputerType.Container,
                Version = registration.AgentVersion,
                LoadingInfo = "Connected from " + registration.MachineName,
                Maintenance = false,
                ReadOnly = false
            });
            UpsertAgentTags(database, computer, registration);
            return;
        }

        computer.HeartBeat = DateTime.UtcNow;
        computer.Status = ComputerStatus.Online;
        computer.Type = ComputerType.Container;
        computer.Version = registration.AgentVersion;
        computer.LoadingInfo = "Connected from " + registration.MachineName;
        computer.Maintenance = false;
        await database.GetTable<Computer>().UpdateAsync(
            computer,
            nameof(Computer.HeartBeat),
            nameof(Computer.Status),
            nameof(Computer.Type),
            nameof(Computer.Version),
            nameof(Computer.LoadingInfo),
            nameof(Computer.Maintenance));
        UpsertAgentTags(database, computer, registration);
    }

    /// <summary>
    /// The four descriptive tags hold one value each and are overwritten. Capabilities add one tag
    /// per distinct name. Tags for capabilities no longer reported are not removed here.
    /// </summary>
    private void UpsertAgentTags(IDatabase database, Computer computer, RegisterAgent registration)
    {
        UpsertAgentTag(database, computer, "Type", "Agent", true);
        UpsertAgentTag(database, computer, "Machine Name", registration.MachineName, true);
        UpsertAgentTag(database, computer, "Operating System", registration.Os, true);
        UpsertAgentTag(database, computer, "Architecture", registration.Architecture, true);

        foreach (var capability in registration.Capabilities.Where(m => !string.IsNullOrWhiteSpace(m.Name)))
            UpsertAgentTag(database, computer, "Capability", capability.Name, false);
    }

    /// <summary>
    /// A blank value is skipped, which keeps any previously stored value. With singleValue the tag
    /// is matched by name and its value replaced. Otherwise it is matched by name and value, so an
    /// existing match only has Static set again.
    /// </summary>
    private void UpsertAgentTag(IDatabase database, Computer computer, string name, string? value, bool singleValue = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        var existing = database.GetTable<ComputerTag>().FirstOrDefault(m => m.Name == name && (singleValue || m.Value == value) && m.Computer.Id == computer.Id);
        if (existing is null)
        {
            database.GetTable<ComputerTag>().Insert(new ComputerTag
            {
                Computer = computer,
                Name = name,
                Value = value,
                Static = true
            });
            return;
        }

        existing.Value = value;
        existing.Static = true;
        database.GetTable<ComputerTag>().Update(existing);
    }
}
