/*
 * Provides an empty SQLite database for a connection string whose file does not exist yet, and can
 * also build that seed file. TryCopyIfMissing resolves the file path with TryGetFilePath and hands
 * it to TryCopyTo. TryCopyTo creates the directory, opens the destination for exclusive creation,
 * forces mode 0600 on Unix, and streams the embedded seed resource into it. On macOS, the file is
 * created with openat relative to a descriptor of the parent directory, after checking that
 * directory for file-inheritable ACL entries. Generate builds the schema with EF Core, marks every
 * migration as applied, backs the database up into a staging file, and copies that file to the
 * output when the output is missing or differs.
 */
using System.Data.Common;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace PowerShellUniversal.SQLite;

public static class SeedDatabase
{
    /// <summary>
    /// Must match the manifest name of the embedded seed file; OpenSeedDatabaseStream throws
    /// InvalidOperationException when no resource has this name.
    /// </summary>
    private const string SeedResourceName = "PowerShellUniversal.SQLite.Seed.empty.db";
    /// <summary>
    /// Mirror the macOS ACL type, errno codes, ACL entry cursors, entry flag and open(2) flag
    /// values used by the native calls below.
    /// </summary>
    private const int MacAclTypeExtended = 0x100;
    private const int NoEntryError = 2;
    private const int NotSupportedError = 45;
    private const int InvalidArgumentError = 22;
    private const int MacAclFirstEntry = 0;
    private const int MacAclNextEntry = -1;
    private const int MacAclEntryFileInherit = 1 << 5;
    private const int MacOpenReadOnly = 0x0000;
    private const int MacOpenWriteOnly = 0x0001;
    private const int MacOpenCreate = 0x0200;
    private const int MacOpenExclusive = 0x0800;
    private const int MacOpenNoFollow = 0x0100;
    private const int MacOpenCloseOnExec = 0x01000000;
    /// <summary>
    /// Decimal 384 is octal 0600 (6 × 64), which gives the owner read and write access and gives no
    /// access to anyone else.
    /// </summary>
    private const uint UnixDatabaseMode = 384; // 0600

    [DllImport("libSystem.B.dylib", EntryPoint = "acl_get_fd_np", SetLastError = true)]
    private static extern IntPtr MacAclGetFileDescriptor(int fileDescriptor, int aclType);

    [DllImport("libSystem.B.dylib", EntryPoint = "acl_get_entry", SetLastError = true)]
    private static extern int MacAclGetEntry(IntPtr acl, int entryId, out IntPtr entry);

    [DllImport("libSystem.B.dylib", EntryPoint = "acl_get_flagset_np", SetLastError = true)]
    private static extern int MacAclGetFlagSet(IntPtr entry, out IntPtr flagSet);

    [DllImport("libSystem.B.dylib", EntryPoint = "acl_get_flag_np", SetLastError = true)]
    private static extern int MacAclGetFlag(IntPtr flagSet, int flag);

    [DllImport("libSystem.B.dylib", EntryPoint = "acl_free", SetLastError = true)]
    private static extern int MacAclFree(IntPtr acl);

    [DllImport("libSystem.B.dylib", EntryPoint = "openat", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int MacOpenAt(int directoryFileDescriptor, string path, int flags, uint mode);

    [DllImport("libSystem.B.dylib", EntryPoint = "fchmod", SetLastError = true)]
    private static extern int MacFchmod(int fileDescriptor, uint mode);

    [DllImport("libSystem.B.dylib", EntryPoint = "open", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int MacOpen(string path, int flags);

    /// <summary>
    /// The non-macOS Unix counterpart of MacFchmod, chosen in SecureDestinationFile.
    /// </summary>
    [DllImport("libc", EntryPoint = "fchmod", SetLastError = true)]
    private static extern int Fchmod(int fileDescriptor, uint mode);

    /// <summary>
    /// Returns false without touching disk when the connection string names no file or the file
    /// already exists. Any failure while copying is thrown rather than reported through the return
    /// value.
    /// </summary>
    public static bool TryCopyIfMissing(string connectionString, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        if (!TryGetFilePath(connectionString, out string databasePath) || File.Exists(databasePath))
        {
            return false;
        }

        // If another process creates the file after the File.Exists check, the exclusive create
        // throws instead of overwriting that file.
        TryCopyTo(databasePath);
        logger.LogInformation("Copied bundled SQLite seed database to {DatabasePath}.", databasePath);
        return true;
    }

    /// <summary>
    /// Relative paths resolve against the current directory. Because creation is exclusive, this
    /// throws when the file already exists.
    /// </summary>
    public static void CopyTo(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        TryCopyTo(Path.GetFullPath(destinationPath));
    }

    /// <summary>
    /// Despite the Try prefix, every failure is thrown to the caller.
    /// </summary>
    private static void TryCopyTo(string fullPath)
    {
        string? directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using Stream seedStream = OpenSeedDatabaseStream();
        using FileStream destinationStream = OperatingSystem.IsMacOS()
            ? OpenMacDestination(fullPath, directory!)
            : new FileStream(fullPath, CreateDestinationOptions());
        // The destination is opened outside the try, so a failed exclusive create never deletes a
        // file that was already there. Only a file this call created is removed.
        try
        {
            // The mode is fixed before any byte is written. Unlike the creation mode, fchmod is
            // not narrowed by the umask.
            SecureDestinationFile(destinationStream);

            seedStream.CopyTo(destinationStream);
        }
        catch
        {
            // The handle is released before the delete, since the stream was opened with
            // FileShare.None.
            destinationStream.Dispose();
            File.Delete(fullPath);
            throw;
        }
    }

    /// <summary>
    /// The ACL check and openat both work on the same directory descriptor, so a rename of the path
    /// in between cannot redirect the create. O_EXCL makes the call fail if the name exists, and
    /// O_NOFOLLOW refuses a symbolic link at the final component.
    /// </summary>
    private static FileStream OpenMacDestination(string fullPath, string directory)
    {
        int directoryDescriptor = MacOpen(directory, MacOpenReadOnly | MacOpenCloseOnExec);
        if (directoryDescriptor < 0)
        {
            int directoryError = Marshal.GetLastPInvokeError();
            throw new IOException($"Unable to open the SQLite database directory (errno {directoryError}).");
        }
        // The directory descriptor is closed when this method returns. The new file's descriptor
        // is independent of it.
        using var parentHandle = new SafeFileHandle(new IntPtr(directoryDescriptor), ownsHandle: true);
        EnsureNoInheritableMacFileAcl(parentHandle);
        int fileDescriptor = MacOpenAt(
            parentHandle.DangerousGetHandle().ToInt32(),
            Path.GetFileName(fullPath),
            MacOpenWriteOnly | MacOpenCreate | MacOpenExclusive | MacOpenNoFollow | MacOpenCloseOnExec,
            UnixDatabaseMode
        );
        if (fileDescriptor < 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new IOException($"Unable to create the SQLite database file exclusively (errno {error}).");
        }

        // The FileStream takes ownership of the descriptor and closes it on dispose.
        return new FileStream(new SafeFileHandle(new IntPtr(fileDescriptor), ownsHandle: true), FileAccess.Write);
    }

    /// <summary>
    /// Throws if any entry of the directory's extended ACL carries the file-inherit flag, because
    /// such entries would be attached to the new file alongside its 0600 mode.
    /// </summary>
    private static void EnsureNoInheritableMacFileAcl(SafeFileHandle parentHandle)
    {
        IntPtr acl = MacAclGetFileDescriptor(
            parentHandle.DangerousGetHandle().ToInt32(),
            MacAclTypeExtended
        );
        if (acl == IntPtr.Zero)
        {
            int aclError = Marshal.GetLastPInvokeError();
            // ENOENT means the directory has no extended ACL, and ENOTSUP means the file system
            // does not support ACLs. In both cases there is nothing to check.
            if (aclError == NoEntryError || aclError == NotSupportedError)
            {
                return;
            }
            throw new IOException($"Unable to inspect the SQLite database directory ACL (errno {aclError}).");
        }
        try
        {
            int entryResult = MacAclGetEntry(acl, MacAclFirstEntry, out IntPtr entry);
            // acl_get_entry returns 0 while an entry was fetched and -1 otherwise; EINVAL marks the
            // end of the list, and any other error is checked after the loop.
            while (entryResult == 0)
            {
                if (MacAclGetFlagSet(entry, out IntPtr flagSet) != 0)
                {
                    int flagSetError = Marshal.GetLastPInvokeError();
                    throw new IOException($"Unable to inspect a SQLite database directory ACL entry (errno {flagSetError}).");
                }
                // acl_get_flag_np returns 1 when the flag is set, 0 when it is clear, and a
                // negative value on error.
                int inheritedFlag = MacAclGetFlag(flagSet, MacAclEntryFileInherit);
                if (inheritedFlag < 0)
                {
                    int flagError = Marshal.GetLastPInvokeError();
                    throw new IOException($"Unable to inspect a SQLite database directory ACL flag (errno {flagError}).");
                }
                if (inheritedFlag == 1)
                {
                    throw new IOException("The SQLite database directory has a file-inheritable macOS ACL. Use a directory without file-inheritable ACL entries.");
                }
                entryResult = MacAclGetEntry(acl, MacAclNextEntry, out entry);
            }
            if (entryResult < 0)
            {
                int enumerationError = Marshal.GetLastPInvokeError();
                if (enumerationError != InvalidArgumentError)
                {
                    throw new IOException($"Unable to enumerate the SQLite database directory ACL (errno {enumerationError}).");
                }
            }
        }
        finally
        {
            // Runs on every exit path, including the throws inside the loop.
            MacAclFree(acl);
        }
    }

    /// <summary>
    /// FileMode.CreateNew makes the open fail if the file exists. UnixCreateMode is Unix-only,
    /// hence the Windows guard.
    /// </summary>
    private static FileStreamOptions CreateDestinationOptions()
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };

        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return options;
    }

    /// <summary>
    /// On Windows this is a no-op. On Unix it sets the mode through the already-open descriptor
    /// rather than through the path.
    /// </summary>
    private static void SecureDestinationFile(FileStream destinationStream)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        int fileDescriptor = destinationStream.SafeFileHandle.DangerousGetHandle().ToInt32();
        int result = OperatingSystem.IsMacOS()
            ? MacFchmod(fileDescriptor, UnixDatabaseMode)
            : Fchmod(fileDescriptor, UnixDatabaseMode);
        if (result != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new IOException($"Unable to set the SQLite database file mode to 0600 (errno {error}).");
        }
    }

    /// <summary>
    /// The database is built in a uniquely named temp file, so an existing output file is never
    /// opened by SQLite.
    /// </summary>
    public static void Generate(string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        string fullPath = Path.GetFullPath(outputPath);
        string temporaryPath = Path.Combine(Path.GetTempPath(), $"psu-seed-{Guid.NewGuid():N}.db");
        string stagedSeedPath = Path.Combine(Path.GetTempPath(), $"psu-seed-stage-{Guid.NewGuid():N}.db");
        // Pooling is off so that the connection really closes when the context is disposed,
        // letting the finally block delete the files.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = temporaryPath,
            Pooling = false
        };

        try
        {
            using (var context = new PsuDbContext(builder.ToString(), null))
            {
                // EnsureCreated builds the schema from the model without running migrations.
                // Without the next call, the history table would be empty and a later migration
                // run would try to recreate existing tables.
                context.Database.EnsureCreated();
                StampMigrationHistory(context);
            }

            // The context is disposed before this point. The backup writes one self-contained
            // database file, so no -wal or -shm sidecar has to ship with the seed.
            BackupDatabase(temporaryPath, stagedSeedPath);

            string? directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // An output that is byte-for-byte identical is left untouched, so its timestamp does
            // not change.
            if (!File.Exists(fullPath) || !FilesEqual(stagedSeedPath, fullPath))
            {
                File.Copy(stagedSeedPath, fullPath, overwrite: true);
            }
        }
        finally
        {
            // Also removes any SQLite write-ahead log and shared-memory sidecars left beside
            // either temp file.
            DeleteIfExists(temporaryPath);
            DeleteIfExists(temporaryPath + "-wal");
            DeleteIfExists(temporaryPath + "-shm");
            DeleteIfExists(stagedSeedPath);
            DeleteIfExists(stagedSeedPath + "-wal");
            DeleteIfExists(stagedSeedPath + "-shm");
        }
    }

    /// <summary>
    /// Examples: "Data Source=psu.db" yields psu.db resolved against the current directory and
    /// returns true. "Data Source=:memory:", a file: URI, or Mode=Memory returns false with an
    /// empty path.
    /// </summary>
    public static bool TryGetFilePath(string connectionString, out string databasePath)
    {
        databasePath = string.Empty;

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        SqliteConnectionStringBuilder builder;
        try
        {
            builder = new SqliteConnectionStringBuilder(connectionString);
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(builder.DataSource) ||
            builder.Mode == SqliteOpenMode.Memory ||
            builder.DataSource.Equals(":memory:", StringComparison.OrdinalIgnoreCase) ||
            builder.DataSource.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        databasePath = Path.GetFullPath(builder.DataSource);
        return true;
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void BackupDatabase(string sourcePath, string destinationPath)
    {
        // The destination is removed first so that the backup starts from a new file.
        DeleteIfExists(destinationPath);

        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Pooling = false
        };
        var destinationBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Pooling = false
        };

        using var source = new SqliteConnection(sourceBuilder.ToString());
        using var destination = new SqliteConnection(destinationBuilder.ToString());

        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
    }

    private static void StampMigrationHistory(PsuDbContext context)
    {
        // This fallback is used when the model carries no product version annotation.
        string productVersion = context.Model.GetProductVersion() ?? "10.0.7";
        using var connection = new SqliteConnection(context.Database.GetConnectionString());
        connection.Open();

        using (var createHistory = connection.CreateCommand())
        {
            createHistory.CommandText = """

CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
    "MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
    "ProductVersion" TEXT NOT NULL
);
""";
            createHistory.ExecuteNonQuery();
        }

        // INSERT OR IGNORE with the primary key on MigrationId makes a repeated ID, or a second
        // run, a no-op.
        foreach (string migrationId in context.Database.GetMigrations())
        {
            using var insert = connection.CreateCommand();
            insert.CommandText = """

INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
VALUES ($migrationId, $productVersion);
""";
            insert.Parameters.AddWithValue("$migrationId", migrationId);
            insert.Parameters.AddWithValue("$productVersion", productVersion);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A cheap length comparison comes first. The streams are then read in parallel 81920-byte
    /// chunks. The result is false as soon as the chunk counts or contents differ, and true when
    /// both streams reach end-of-file together.
    /// </summary>
    private static bool FilesEqual(string leftPath, string rightPath)
    {
        var leftInfo = new FileInfo(leftPath);
        var rightInfo = new FileInfo(rightPath);
        if (leftInfo.Length != rightInfo.Length)
        {
            return false;
        }

        using var left = File.OpenRead(leftPath);
        using var right = File.OpenRead(rightPath);
        byte[] leftBuffer = new byte[81920];
        byte[] rightBuffer = new byte[81920];

        while (true)
        {
            int leftCount = left.Read(leftBuffer, 0, leftBuffer.Length);
            int rightCount = right.Read(rightBuffer, 0, rightBuffer.Length);
            if (leftCount != rightCount)
            {
                return false;
            }

            if (leftCount == 0)
            {
                return true;
            }

            if (!leftBuffer.AsSpan(0, leftCount).SequenceEqual(rightBuffer.AsSpan(0, rightCount)))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The caller disposes the returned stream.
    /// </summary>
    private static Stream OpenSeedDatabaseStream()
    {
        return typeof(SeedDatabase).Assembly.GetManifestResourceStream(SeedResourceName)
            ?? throw new InvalidOperationException($"Embedded SQLite seed database '{SeedResourceName}' was not found.");
    }
}
