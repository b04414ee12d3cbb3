/*
 * Sets up a scratch repository (Modules and Scripts folders) under the remote agent's temp
 * directory and copies, tests or removes files in it over a PowerShell runspace. Each agent-name
 * method first gets a runspace from the registry, then does the same work as its runspace
 * overload. Every operation re-runs the initialization script first, maps the caller's relative
 * path under the returned repository root, and then either runs one remote cmdlet or copies with
 * Copy-Item -ToSession from a new local runspace. Any PowerShell call that reports errors becomes
 * a plain Exception carrying the first error record's text.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Paths as reported by the remote script, in the agent's own path format; PSModulePath is the
/// agent's value after the Modules folder may have been prepended.
/// </summary>
public sealed record RemoteAgentRepositoryInfo(string RepositoryPath, string ModulesPath, string ScriptsPath, string PSModulePath);

/// <summary>
/// Holds no per-agent state: every repository lookup goes back to the remote side.
/// </summary>
public class RemoteAgentRepositoryService
{
    private RemoteAgentConnectionRegistry _registry;
    private ILogger<RemoteAgentRepositoryService> _logger;

    public RemoteAgentRepositoryService(RemoteAgentConnectionRegistry registry, ILogger<RemoteAgentRepositoryService> logger)
    {
        _registry = registry;
        _logger = logger;
    }

    /// <summary>
    /// The repository info returned by initialization is discarded here.
    /// </summary>
    public async Task InitializeAgentRepositoryAsync(string agentName, CancellationToken cancellationToken = default)
    {
        var runspace = await _registry.GetAgentRunspace(agentName, cancellationToken);
        await InitializeRepositoryAsync(runspace);
    }

    /// <summary>
    /// Every public repository operation calls this first, so the script must be repeatable:
    /// New-Item -Force tolerates existing folders and the module path is only prepended when
    /// missing.
    /// </summary>
    public async Task<RemoteAgentRepositoryInfo> InitializeRepositoryAsync(Runspace runspace)
    {
        using var powerShell = PowerShell.Create();
        powerShell.Runspace = runspace;

        // The PSModulePath split drops empty entries, so "A;B;" with ';' becomes "<Modules>;A;B".
        // Because $env: writes the remote process environment, later commands in this runspace can
        // load modules from the Modules folder.
        powerShell.AddScript(@"
$root = Join-Path ([System.IO.Path]::GetTempPath()) 'PowerShellUniversal'
$repository = Join-Path $root 'Repository'
$modules = Join-Path $repository 'Modules'
$scripts = Join-Path $repository 'Scripts'

New-Item -ItemType Directory -Force -Path $repository, $modules, $scripts | Out-Null

$pathSeparator = [System.IO.Path]::PathSeparator
$modulePaths = @($env:PSModulePath -split [System.Text.RegularExpressions.Regex]::Escape($pathSeparator) | Where-Object { $_ })
if (-not ($modulePaths | Where-Object { $_ -eq $modules })) {
    $env:PSModulePath = (@($modules) + $modulePaths) -join $pathSeparator
}

[PSCustomObject]@{
    RepositoryPath = $repository
    ModulesPath = $modules
    ScriptsPath = $scripts
    PSModulePath = $env:PSModulePath
}
");

        // Invoke is synchronous, so it is moved to the thread pool; no cancellation reaches the
        // remote call.
        var result = await Task.Run(() => powerShell.Invoke());
        ThrowIfHadErrors(powerShell);

        // Only the first output object is read; the script emits exactly one.
        var repositoryInfo = result.FirstOrDefault();
        if (repositoryInfo == null)
        {
            throw new InvalidOperationException("Failed to initialize the remote agent repository path.");
        }

        var repositoryPath = repositoryInfo.Properties["RepositoryPath"]?.Value?.ToString()
            ?? throw new InvalidOperationException("Remote agent repository path was not returned.");
        var modulesPath = repositoryInfo.Properties["ModulesPath"]?.Value?.ToString()
            ?? throw new InvalidOperationException("Remote agent modules path was not returned.");
        var scriptsPath = repositoryInfo.Properties["ScriptsPath"]?.Value?.ToString()
            ?? throw new InvalidOperationException("Remote agent scripts path was not returned.");
        // A missing PSModulePath gives an empty string instead of an exception, unlike the three
        // folder paths.
        var pSModulePath = repositoryInfo.Properties["PSModulePath"]?.Value?.ToString() ?? string.Empty;

        _logger.LogDebug("Initialized remote agent repository at {RepositoryPath} with module path {ModulesPath}.", repositoryPath, modulesPath);

        return new RemoteAgentRepositoryInfo(repositoryPath, modulesPath, scriptsPath, pSModulePath);
    }

    public async Task<string> CopyFileToRepositoryAsync(Runspace runspace, string localPath, string repositoryRelativePath)
    {
        // Checked locally before any remote work, so a bad source path never creates remote
        // folders.
        if (!System.IO.File.Exists(localPath))
        {
            throw new System.IO.FileNotFoundException("Local file was not found.", localPath);
        }

        var repository = await InitializeRepositoryAsync(runspace);
        var remotePath = GetRepositoryPath(repository.RepositoryPath, repositoryRelativePath);
        // The parent is computed on the agent so its path rules apply; for "Scripts/a/b.ps1" the
        // parent is "<repository>/Scripts/a". A null value makes Parent a switch.
        var remoteDirectory = await InvokeRemotePowerShellCommandAsync<string>(runspace, "Split-Path", ("Path", remotePath), ("Parent", null));

        await NewRemoteDirectoryAsync(runspace, remoteDirectory);
        await CopyLiteralPathToSessionAsync(runspace, localPath, remotePath);

        _logger.LogDebug("Copied local file {LocalPath} to remote agent repository path {RemotePath}.", localPath, remotePath);

        return remotePath;
    }

    public async Task<string> CopyFileToAgentRepositoryAsync(string agentName, string localPath, string repositoryRelativePath, CancellationToken cancellationToken = default)
    {
        var runspace = await _registry.GetAgentRunspace(agentName, cancellationToken);
        return await CopyFileToRepositoryAsync(runspace, localPath, repositoryRelativePath);
    }

    /// <summary>
    /// Copies the contents of sourceDirectory, not the folder itself, into the target; the target
    /// folder is created before the local entries are listed.
    /// </summary>
    public async Task CopyDirectoryToAgentRepositoryAsync(string agentName, string sourceDirectory, string repositoryRelativeDirectory, CancellationToken cancellationToken = default)
    {
        var runspace = await _registry.GetAgentRunspace(agentName, cancellationToken);
        var repository = await InitializeRepositoryAsync(runspace);
        var remoteDirectory = GetRepositoryPath(repository.RepositoryPath, repositoryRelativeDirectory);
        await NewRemoteDirectoryAsync(runspace, remoteDirectory);
        var entries = System.IO.Directory.GetFileSystemEntries(sourceDirectory);
        // An empty source folder leaves only the newly created remote folder.
        if (entries.Length > 0)
        {
            await CopyLiteralPathToSessionAsync(runspace, entries, remoteDirectory, recurse: true);
        }
    }

    public async Task<bool> TestRepositoryPathOnAgentAsync(string agentName, string repositoryRelativePath, CancellationToken cancellationToken = default)
    {
        var runspace = await _registry.GetAgentRunspace(agentName, cancellationToken);
        return await TestRepositoryPathAsync(runspace, repositoryRelativePath);
    }

    public async Task<bool> TestRepositoryPathAsync(Runspace runspace, string repositoryRelativePath)
    {
        var repository = await InitializeRepositoryAsync(runspace);
        var remotePath = GetRepositoryPath(repository.RepositoryPath, repositoryRelativePath);
        // LiteralPath keeps wildcard characters in the name from being expanded; the bool comes
        // from the cast in InvokeRemotePowerShellCommandAsync.
        return await InvokeRemotePowerShellCommandAsync<bool>(runspace, "Test-Path", ("LiteralPath", remotePath));
    }

    public async Task RemoveRepositoryPathFromAgentAsync(string agentName, string repositoryRelativePath, CancellationToken cancellationToken = default)
    {
        var runspace = await _registry.GetAgentRunspace(agentName, cancellationToken);
        await RemoveRepositoryPathAsync(runspace, repositoryRelativePath);
    }

    public async Task RemoveRepositoryPathAsync(Runspace runspace, string repositoryRelativePath)
    {
        var repository = await InitializeRepositoryAsync(runspace);
        var remotePath = GetRepositoryPath(repository.RepositoryPath, repositoryRelativePath);
        await RemoveRemoteItemAsync(runspace, remotePath);
    }

    private static string GetRepositoryPath(string repositoryPath, string repositoryRelativePath)
    {
        return CombineRepositoryRelativePath(repositoryPath, NormalizeRepositoryRelativePath(repositoryRelativePath));
    }

    /// <summary>
    /// Joins with a single '/'; for "C:\Temp\Repository\" and "/Modules/x" the result is
    /// "C:\Temp\Repository/Modules/x". If either side is blank or whitespace, the other is returned
    /// unchanged.
    /// </summary>
    private static string CombineRepositoryRelativePath(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first))
        {
            return second;
        }

        if (string.IsNullOrWhiteSpace(second))
        {
            return first;
        }

        return first.TrimEnd('/', '\\') + '/' + second.TrimStart('/', '\\');
    }

    /// <summary>
    /// Returns a path relative to the repository, not an absolute one; "\folder\a.ps1" becomes
    /// "Scripts/folder/a.ps1". It is normalized again when later passed to the repository methods.
    /// </summary>
    public static string GetScriptRepositoryRelativePath(string scriptFullPath)
    {
        return CombineRepositoryRelativePath("Scripts", NormalizeRepositoryRelativePath(scriptFullPath));
    }

    private static string NormalizeRepositoryRelativePath(string path)
    {
        // Backslashes become '/' and leading slashes are stripped; repeated slashes inside are
        // skipped by the split below.
        var normalized = path.Replace('\\', '/').TrimStart('/');

        foreach (var segment in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Any "." or ".." segment is rejected, so "a\..\b" throws instead of resolving to "b".
            if (segment == "." || segment == "..")
            {
                throw new InvalidOperationException("Invalid repository relative path: " + path);
            }
        }

        return normalized;
    }

    private static async Task CopyLiteralPathToSessionAsync(Runspace runspace, string path, string destination)
    {
        await CopyLiteralPathToSessionAsync(runspace, new[] { path }, destination, recurse: false);
    }

    private static async Task CopyLiteralPathToSessionAsync(Runspace runspace, string[] paths, string destination, bool recurse)
    {
        // Copy-Item -ToSession needs a PSSession, so the existing remote runspace is wrapped in
        // one and the copy runs from a new local runspace.
        var session = PSSession.Create(runspace, "RemoteAgent", null);
        using var localRunspace = RunspaceFactory.CreateRunspace();
        localRunspace.Open();
        using var powerShell = PowerShell.Create();
        powerShell.Runspace = localRunspace;
        powerShell.AddCommand("Copy-Item")
            .AddParameter("LiteralPath", paths)
            .AddParameter("Destination", destination)
            .AddParameter("ToSession", session)
            .AddParameter("Force");

        if (recurse)
        {
            powerShell.AddParameter("Recurse");
        }

        await Task.Run(() => powerShell.Invoke());
        ThrowIfHadErrors(powerShell);
    }

    private static async Task NewRemoteDirectoryAsync(Runspace runspace, string path)
    {
        await InvokeRemotePowerShellCommandAsync<object>(runspace, "New-Item",
            ("ItemType", "Directory"),
            ("Force", null),
            ("Path", path));
    }

    private static async Task RemoveRemoteItemAsync(Runspace runspace, string path)
    {
        await InvokeRemotePowerShellCommandAsync<object>(runspace, "Remove-Item",
            ("LiteralPath", path),
            ("Force", null),
            ("Recurse", null),
            ("ErrorAction", ActionPreference.SilentlyContinue));
    }

    /// <summary>
    /// A null parameter value means the name is added as a switch, so a real null value cannot be
    /// passed as an argument.
    /// </summary>
    private static async Task<T> InvokeRemotePowerShellCommandAsync<T>(Runspace runspace, string command, params (string Name, object? Value)[] parameters)
    {
        using var powerShell = PowerShell.Create();
        powerShell.Runspace = runspace;
        powerShell.AddCommand(command);

        foreach (var parameter in parameters)
        {
            if (parameter.Value == null)
            {
                powerShell.AddParameter(parameter.Name);
            }
            else
            {
                powerShell.AddParameter(parameter.Name, parameter.Value);
            }
        }

        var result = await Task.Run(() => powerShell.Invoke());
        ThrowIfHadErrors(powerShell);

        // Callers that ask for object ignore the output, so even a command with no output returns
        // default here.
        if (typeof(T) == typeof(object))
        {
            return default!;
        }

        // Otherwise at least one output object is required (First throws on none), and its base
        // object must cast to T, as Test-Path's bool does.
        return (T)result.First().BaseObject;
    }

    private static void ThrowIfHadErrors(PowerShell powerShell)
    {
        if (!powerShell.HadErrors)
        {
            return;
        }

        // Only the first error record's text is kept; later errors in the stream are lost.
        throw new Exception(powerShell.Streams.Error.FirstOrDefault()?.ToString() ?? "Unknown remote PowerShell error.");
    }
}
