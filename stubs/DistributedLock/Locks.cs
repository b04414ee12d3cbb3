// Stand-in for the DistributedLock SqlServer and FileSystem packages, written from this code base's calls: exclusive named locks.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Medallion.Threading
{
    /// <summary>A named exclusive lock taken by polling a one-shot attempt until it succeeds or the timeout passes.</summary>
    internal abstract class PollingLock(string name) : IDistributedLock
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

        public string Name { get; } = name;

        protected abstract ValueTask<IDistributedSynchronizationHandle?> TryAcquireOnceAsync(CancellationToken cancellationToken);

        public IDistributedSynchronizationHandle? TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default) =>
            TryAcquireAsync(timeout, cancellationToken).AsTask().GetAwaiter().GetResult();

        public IDistributedSynchronizationHandle Acquire(TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
            AcquireAsync(timeout, cancellationToken).AsTask().GetAwaiter().GetResult();

        public ValueTask<IDistributedSynchronizationHandle?> TryAcquireAsync(TimeSpan timeout = default, CancellationToken cancellationToken = default) =>
            PollAsync(timeout, cancellationToken);

        public async ValueTask<IDistributedSynchronizationHandle> AcquireAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
            await PollAsync(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken)
            ?? throw new TimeoutException($"Timed out waiting for lock '{Name}'.");

        private async ValueTask<IDistributedSynchronizationHandle?> PollAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var deadline = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            while (true)
            {
                var handle = await TryAcquireOnceAsync(cancellationToken);
                if (handle != null || DateTime.UtcNow >= deadline)
                    return handle;
                await Task.Delay(PollInterval, cancellationToken);
            }
        }
    }

    /// <summary>Releases a lock by disposing what holds it.</summary>
    internal sealed class DisposingHandle(IAsyncDisposable holder) : IDistributedSynchronizationHandle
    {
        public CancellationToken HandleLostToken => CancellationToken.None;

        public void Dispose() => holder.DisposeAsync().AsTask().GetAwaiter().GetResult();

        public ValueTask DisposeAsync() => holder.DisposeAsync();
    }
}

namespace Medallion.Threading.FileSystem
{
    /// <summary>Locks held as exclusively opened files in a folder shared by the processes that lock.</summary>
    public sealed class FileDistributedSynchronizationProvider(DirectoryInfo lockFileDirectory) : IDistributedLockProvider
    {
        public IDistributedLock CreateLock(string name) => new FileLock(name, lockFileDirectory);

        private sealed class FileLock(string name, DirectoryInfo directory) : PollingLock(name)
        {
            protected override ValueTask<IDistributedSynchronizationHandle?> TryAcquireOnceAsync(CancellationToken cancellationToken)
            {
                directory.Create();
                try
                {
                    var stream = new FileStream(Path.Combine(directory.FullName, FileName(Name)), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return new(new DisposingHandle(stream));
                }
                catch (IOException)
                {
                    return new((IDistributedSynchronizationHandle?)null);
                }
            }

            /// <summary>A file name for the lock name: its safe characters plus a hash of the whole name.</summary>
            private static string FileName(string name)
            {
                var safe = new string(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').Take(100).ToArray());
                return safe + "_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..16] + ".lock";
            }
        }
    }
}

namespace Medallion.Threading.SqlServer
{
    /// <summary>Locks held as SQL Server session application locks (sp_getapplock) on a connection kept open while held.</summary>
    public sealed class SqlDistributedSynchronizationProvider(string connectionString) : IDistributedLockProvider
    {
        public IDistributedLock CreateLock(string name) => new SqlLock(name, connectionString);

        private sealed class SqlLock(string name, string connectionString) : PollingLock(name)
        {
            protected override async ValueTask<IDistributedSynchronizationHandle?> TryAcquireOnceAsync(CancellationToken cancellationToken)
            {
                var connection = new SqlConnection(connectionString);
                await connection.OpenAsync(cancellationToken);
                await using var command = connection.CreateCommand();
                command.CommandText = "DECLARE @result int; EXEC @result = sp_getapplock @Resource = @name, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 0; SELECT @result;";
                command.Parameters.AddWithValue("@name", Name.Length > 255 ? Name[..255] : Name);
                if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) >= 0)
                    return new DisposingHandle(connection);

                await connection.DisposeAsync();
                return null;
            }
        }
    }
}
