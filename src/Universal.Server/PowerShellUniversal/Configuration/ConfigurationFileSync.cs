/*
 * Keeps configuration files in the repository directory in step with the database when scripts are
 * persisted in the database, and exports database configuration to those files. Every write runs
 * through ExecuteWriteAsync, and repository content is produced by ProjectAsync. GetRelativePath
 * turns each caller-supplied path into a checked, portable, repository-relative form before
 * anything touches disk. BeginExportBackup sets _exportBackup so that SnapshotExportFile can copy
 * files into a timestamped backup folder before they are overwritten or deleted. EndExportBackup
 * clears that state, and each export attempt writes an audit record whether it succeeds or fails.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cronos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Auditing;

namespace PowerShellUniversal.Configuration;

[Service(typeof(IConfigurationFileSync), ServiceLifetime.Singleton, false)]
public partial class ConfigurationFileSync : IConfigurationFileSync {
    private readonly IServiceProvider _services;
    private readonly IConfigurationService _configurationService;
    private readonly IConfigurationPersistencePolicy _policy;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// GetRelativePath rejects this path, so callers can never overwrite the manifest as a managed
    /// file.
    /// </summary>
    internal const string ManifestPath = ".universal/.database-files.json";
    private const string TemporaryPrefix = ".psu-config-sync-";
    private readonly Dictionary<string, ProjectionFailure> _projectionFailures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by BeginExportBackup and cleared by EndExportBackup; SnapshotExportFile throws while it
    /// is null.
    /// </summary>
    private ExportBackup? _exportBackup;
    private const string ModulePackages = ".universal/.database-modules";

    public ConfigurationFileSync(IServiceProvider services, IConfigurationService configuration, IConfigurationPersistencePolicy policy) {
        _services = services;
        _configurationService = configuration;
        _policy = policy;
    }

    /// <summary>
    /// The public operations below return early or throw when this is false.
    /// </summary>
    public bool Enabled => _policy.IsDatabase<Script>();

    public string GetRelativePath(string path) {
        // Passes no cache, so every existing ancestor directory is checked again on each call.
        return GetRelativePath(path, checkedDirectories: null);
    }

    /// <summary>
    /// Returns a forward-slash path relative to the repository, such as "scripts\a.ps1" becoming
    /// "scripts/a.ps1". The set remembers directories that have already been verified, so the
    /// upward walk can stop early when many paths are checked in one batch.
    /// </summary>
    private string GetRelativePath(string path, HashSet<string>? checkedDirectories) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var repository = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_configurationService.RepositoryDirectory));
        var portablePath = path.Replace('\\', '/');
        // Traversal segments are rejected before the path is resolved, so "a/../b" throws even
        // though it would resolve inside the repository.
        if (portablePath.Split('/').Any(segment => segment is "." or "..")) {
            throw new InvalidOperationException("Managed file paths cannot contain traversal segments.");
        }

        path = portablePath.Replace('/', Path.DirectorySeparatorChar);

        // Relative input is joined to the repository root. Absolute input is taken as given but
        // must still resolve inside the repository.
        var absolute = Path.GetFullPath(Path.IsPathFullyQualified(path) ? path : Path.Combine(repository, path));
        var relative = Path.GetRelativePath(repository, absolute).Replace('\\', '/');
        if (relative.Length > 450) {
            throw new InvalidOperationException("Managed file paths cannot exceed 450 characters.");
        }
        // Rejects anything that escapes the root, any colon (a drive or stream marker), and any
        // segment ending in a dot or space, which Windows silently strips.
        if (Path.IsPathRooted(relative) || relative is "." or ".." || relative.StartsWith("../", StringComparison.Ordinal) || relative.Contains(':') || relative.Split('/').Any(segment => segment.EndsWith('.') || segment.EndsWith(' '))) {
            throw new InvalidOperationException("Managed files must be contained in the repository.");
        }
        foreach (var segment in relative.Split('/')) {
            // Only the part before the first dot is compared, so "con.txt" and "Com1.ps1" are
            // refused. "LPT0" passes because the digit must be 1–9, and "COM10" passes because its
            // length is 5.
            var name = segment.Split('.')[0].ToUpperInvariant();
            if (segment.Any(character => character < ' ' || "<>\"|?*".Contains(character)) || name is "CON" or "PRN" or "AUX" or "NUL" || ((name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name.Length == 4 && name[3] is >= '1' and <= '9')) {
                throw new InvalidOperationException("Managed file names must be portable between supported server platforms.");
            }
        }

        // Walks from the target up toward the repository root. The walk stops at the root
        // (compared case-insensitively on Windows) or at a directory already verified. Parts that
        // do not exist yet, such as a new file, are skipped.
        for (var directory = absolute; directory != null; directory = Path.GetDirectoryName(directory)) {
            if (string.Equals(Path.TrimEndingDirectorySeparator(directory), repository, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) || checkedDirectories?.Contains(directory) == true) {
                break;
            }
            if (!Path.Exists(directory)) {
                continue;
            }
            var attributes = File.GetAttributes(directory);
            // Any existing link in the chain, including the target itself, is refused.
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) {
                throw new InvalidOperationException("Managed files cannot traverse symbolic links or junctions.");
            }
            if (attributes.HasFlag(FileAttributes.Directory)) {
                // Only directories are cached, so a file at the same path is always rechecked.
                checkedDirectories?.Add(directory);
            }
        }

        // Sync temporaries, the manifest, and anything under a ".git" segment are off limits.
        if (IsSynchronizationTemporary(Path.GetFileName(relative)) || relative.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase) || relative.Split('/').Any(segment => segment.Equals(".git", StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidOperationException("This path is reserved for configuration bookkeeping.");
        }
        return relative;
    }

    public async Task SynchronizeAsync(CancellationToken cancellationToken = default) {
        if (!Enabled) {
            return;
        }

        // While a repository import is pending, nothing is projected, so files are not written
        // before the import completes.
        await ExecuteWriteAsync(async () => {
            using var scope = _services.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            if (database.GetTable<SystemSettings>().FirstOrDefault()?.RepositoryImportPending == true) {
                return true;
            }

            await ProjectAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Projects with credentials included, then clears the pending-import flag. The flag and the
    /// "Database" mode are checked both before and after projecting, because either can change
    /// while projection runs.
    /// </summary>
    public async Task CompleteRepositoryImportAsync(CancellationToken cancellationToken = default) {
        if (!Enabled) {
            throw new InvalidOperationException("Repository import can only complete in database mode.");
        }

        await ExecuteWriteAsync(async () => {
            using var scope = _services.CreateScope();
            var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<SystemSettings>();
            var settings = table.FirstOrDefault();
            if (settings?.RepositoryImportPending != true || !string.Equals(settings.ConfigurationPersistence, "Database", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("The shared configuration mode changed during repository import.");
            }

            await ProjectAsync(cancellationToken, allowCredentials: true).ConfigureAwait(false);
            settings = table.FirstOrDefault() ?? throw new InvalidOperationException("System settings were removed during repository import.");
            if (!settings.RepositoryImportPending || !string.Equals(settings.ConfigurationPersistence, "Database", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("The shared configuration mode changed during repository import.");
            }

            settings.RepositoryImportPending = false;
            // Only the flag column is written, which leaves other settings columns untouched.
            await table.UpdateAsync(settings, new[] { nameof(SystemSettings.RepositoryImportPending) }).ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The summary is filled during projection, so the audit record for a failed export still shows
    /// the counts reached before the failure. The result is the backup folder created for this
    /// export.
    /// </summary>
    public async Task<string> ExportToRepositoryAsync(string? backupPath = null, CancellationToken cancellationToken = default) {
        var summary = new ExportSummary();
        try {
            if (!Enabled) {
                throw new InvalidOperationException("Configuration export is available only in database mode.");
            }

            var backupDirectory = await ExecuteWriteAsync(() => ProjectAsync(cancellationToken, allowCredentials: true, durable: true, snapshotExistingFiles: true, backupPath, summary), cancellationToken).ConfigureAwait(false);
            await TryWriteExportAuditAsync(success: true, summary).ConfigureAwait(false);
            return backupDirectory;
        } catch (Exception ex) {
            await TryWriteExportAuditAsync(success: false, summary, ex).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The path is validated before the write lock is taken, and any existing file is snapshotted
    /// before it is replaced.
    /// </summary>
    public async Task WriteExportTextAsync(string path, string content, CancellationToken cancellationToken = default) {
        if (!Enabled) {
            throw new InvalidOperationException("Configuration export is available only in database mode.");
        }

        var relative = GetRelativePath(path);
        await ExecuteWriteAsync(() => WriteAndRecordAsync(relative, content, snapshotExistingFiles: true), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing file is a no-op. Otherwise the file is copied to the export backup and then
    /// deleted, so it needs an active export; SnapshotExportFile throws otherwise.
    /// </summary>
    public void BackupExportFile(string path) {
        if (!Enabled) {
            throw new InvalidOperationException("Configuration export is available only in database mode.");
        }
        var relative = GetRelativePath(path);
        var repositoryPath = Path.Combine(_configurationService.RepositoryDirectory, relative);
        if (!File.Exists(repositoryPath)) {
            return;
        }

        SnapshotExportFile(relative);
        File.Delete(repositoryPath);
        _exportBackup?.Summary.Record(relative, ExportFileChange.Deleted);
    }

    /// <summary>
    /// The default root is under the system temp folder. The root is rejected when it lies inside
    /// the repository, checked on both the literal and the link-resolved paths. For example, with
    /// the repository at /srv/repo, /srv/repo/bk gives "bk" and throws, while /srv/bk gives "../bk"
    /// and is allowed.
    /// </summary>
    private IDisposable BeginExportBackup(string? backupPath, out string backupDirectory, ExportSummary summary) {
        if (backupPath is not null) {
            ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        }

        var root = Path.GetFullPath(backupPath ?? Path.Combine(Path.GetTempPath(), "PowerShellUniversal", "ConfigurationBackups"));
        var repository = Path.GetFullPath(_configurationService.RepositoryDirectory);
        var backupToRepository = Path.GetRelativePath(repository, root);
        var backupToRepositoryLinks = Path.GetRelativePath(ResolveDirectoryPath(repository), ResolveDirectoryPath(root));
        if (new[] { backupToRepository, backupToRepositoryLinks }.Any(relative => !Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))) {
            throw new InvalidOperationException("The export backup folder must be outside the configuration repository.");
        }
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
        // The timestamp plus a GUID gives each export its own folder, even when two exports start
        // in the same millisecond.
        backupDirectory = Path.Combine(root, "export-" + timestamp + "-" + Guid.NewGuid().ToString("N"));
        summary.BackupPath = backupDirectory;
        if (OperatingSystem.IsWindows()) {
            Directory.CreateDirectory(backupDirectory);
        }
        else {
            // On Unix only the owning user can read, write or enter the backup folder.
            Directory.CreateDirectory(backupDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        _exportBackup = new(backupDirectory, summary);
        return new ExportBackupScope(this);
    }

    /// <summary>
    /// Audit failures are only logged, so they never replace the export result or the original
    /// exception. CancellationToken.None lets a cancelled export still be audited.
    /// </summary>
    private async Task TryWriteExportAuditAsync(bool success, ExportSummary summary, Exception? exception = null) {
        try {
            var auditingService = _services.GetRequiredService<IAuditingService>();
            await auditingService.WriteAsync(new AuditRecord {
                Feature = "Configuration",
                Action = AuditActionType.Export,
                Resource = new AuditResource { Type = "configuration-export", Name = _configurationService.RepositoryDirectory, Identifier = _configurationService.RepositoryDirectory, Path = _configurationService.RepositoryDirectory },
                UserName = Environment.UserName,
                Success = success,
                Outcome = success ? "completed" : "failed",
                ErrorMessage = exception?.Message,
                Data = new Dictionary<string, object?> {
                    ["source"] = "cli",
                    ["backupPath"] = summary.BackupPath,
                    ["filesWritten"] = summary.Written.Count,
                    ["filesDeleted"] = summary.Deleted.Count,
                    ["filesUnchanged"] = summary.Unchanged.Count
                }
            }, CancellationToken.None).ConfigureAwait(false);
        } catch (Exception auditException) {
            _services.GetRequiredService<ILogger<ConfigurationFileSync>>().LogWarning(auditException, "Failed to write configuration export audit event for {RepositoryPath}.", _configurationService.RepositoryDirectory);
        }
    }

    /// <summary>
    /// Returns the path with links resolved. A link is followed to its final target. For a
    /// non-link, the parent is resolved recursively and the name is appended.
    /// </summary>
    private static string ResolveDirectoryPath(string path) {
        var info = new DirectoryInfo(path);
        if (info.LinkTarget is null) {
            return info.Parent is DirectoryInfo parent ? Path.Combine(ResolveDirectoryPath(parent.FullName), info.Name) : info.FullName;
        }
        return info.ResolveLinkTarget(true)?.FullName ?? throw new IOException($"Could not resolve directory '{path}'.");
    }

    private void SnapshotExportFile(string relative) {
        var export = _exportBackup ?? throw new InvalidOperationException("Export backups are available only while exporting.");
        var source = Path.Combine(_configurationService.RepositoryDirectory, relative);
        // Missing files are not backed up, and only the first copy per path is kept, so the backup
        // always holds the content from before the export even if a file is written several times.
        if (!File.Exists(source) || !export.Saved.Add(relative)) {
            return;
        }
        var destination = Path.Combine(export.Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("The export backup file must have a parent directory."));
        // The copy does not overwrite, which is fine because the Saved check lets each path
        // through only once.
        File.Copy(source, destination);
    }

    /// <summary>
    /// Clears the shared state before logging, and logs only when at least one file was saved.
    /// </summary>
    private void EndExportBackup() {
        var export = _exportBackup;
        _exportBackup = null;
        if (export?.Saved.Count > 0) {
            _services.GetRequiredService<ILogger<ConfigurationFileSync>>().LogInformation("Backed up {Count} repository files overwritten or removed by the export to {BackupPath}.", export.Saved.Count, export.Root);
        }
    }
}
