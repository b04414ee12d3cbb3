/*
 * Runs a job's PowerShell on a connected remote agent. ExecuteScript looks up the agent's
 * connection and may first import a multi-pwsh virtual environment as a separate agent process. It
 * then opens a remoting runspace over that connection and copies the environment startup scripts
 * and the job script into the agent repository, rewriting the request to point at those copies. It
 * runs the request through JobService, removes the copies, and merges the agent's
 * process-completed message into the response. ExecuteScript stores the connection and correlation
 * id in fields, and CancelJobAsync relies on them, so it only works after ExecuteScript has found
 * a connection.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using PSU = PowerShellUniversal;
using UniversalAutomation.Host;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Executes PowerShell jobs on remote agent runspaces opened over the unified PSU client.
/// </summary>
public class RemoteAgentExecutionService : IExecutionService, IDisposable
{
    private readonly RemoteAgentConnectionRegistry _registry;
    private readonly RemoteAgentRepositoryService _repositoryService;
    private readonly PSU.IClient _universalClient;
    private readonly PSU.IDatabase _database;
    private readonly Microsoft.Extensions.Logging.ILogger<RemoteAgentExecutionService> _logger;
    private readonly PSU.IApiUrlService _apiUrlService;
    private readonly PSU.IMultiPwshService _multiPwshService;
    /// <summary>
    /// Assigned by ExecuteScript and also read by ImportRemoteVirtualEnvironmentAsync and
    /// CancelJobAsync. It stays null when the agent is not connected, which makes cancellation a
    /// no-op.
    /// </summary>
    private RemoteAgentConnection? _connection;
    /// <summary>
    /// Holds "psu-job-{Id}", for example "psu-job-42". It pairs the agent's started and completed
    /// messages, and any stop request, with this job's process.
    /// </summary>
    private string? _correlationId;

    public RemoteAgentExecutionService(RemoteAgentConnectionRegistry registry, RemoteAgentRepositoryService repositoryService, PSU.IClient universalClient, PSU.IDatabase database, Microsoft.Extensions.Logging.ILogger<RemoteAgentExecutionService> logger, PSU.IApiUrlService apiUrlService, PSU.IMultiPwshService multiPwshService)
    {
        _registry = registry;
        _repositoryService = repositoryService;
        _universalClient = universalClient;
        _database = database;
        _logger = logger;
        _apiUrlService = apiUrlService;
        _multiPwshService = multiPwshService;
    }

    public ExecutionServiceType ExecutionServiceType => ExecutionServiceType.RemoteAgent;

    /// <summary>
    /// Returns a response rather than throwing. An unknown agent, a failed venv import, and any
    /// exception from opening, copying or running all come back as Success = false with a message.
    /// Only a successful run yields the JobService result, possibly overridden by the agent's
    /// completion error.
    /// </summary>
    public async Task<ExecuteScriptResponse> ExecuteScript(PSU.Job job, PSU.ExecutionEnvironment environment, ExecuteScriptRequest request, IJobAgent executionCallback)
    {
        _connection = _registry.GetConnection(job.ComputerName);
        if (_connection == null)
        {
            return new ExecuteScriptResponse
            {
                Success = false,
                Error = $"Remote agent {job.ComputerName} is not connected."
            };
        }

        _correlationId = $"psu-job-{job.Id}";
        // The Guid in "N" format (32 hex digits, no dashes) makes each call's stream id unique,
        // even when the same job id is run again.
        var streamId = $"psrp-{job.Id}-{Guid.NewGuid():N}";
        var agentName = job.ComputerName ?? _connection.AgentId;
        // Both waiters are obtained before the runspace is opened and are awaited later with their
        // own timeouts. No cancellation token is passed, so only those timeouts bound the waits.
        var startedTask = _connection.WaitForProcessStartedAsync(_correlationId, CancellationToken.None);
        var completedTask = _connection.WaitForProcessCompletedAsync(_correlationId, CancellationToken.None);

        try
        {
            // Runs before the runspace is opened. A failed import throws into the outer catch, so
            // the job is never started against a missing environment.
            await ImportRemoteVirtualEnvironmentAsync(environment).ConfigureAwait(false);

            // The executable, arguments and working directory come from the static resolvers below
            // and depend on the environment type and the agent's OS. psu_run_id becomes an empty
            // string when the job has no run id.
            var connectionInfo = new RemoteAgentRunspaceConnectionInfo(
                _connection,
                agentName,
                _correlationId,
                streamId,
                ResolvePowerShellExecutable(environment, _connection.IsWindows),
                ResolvePowerShellArguments(environment),
                ResolveWorkingDirectory(environment, request.WorkingDirectory),
                new Dictionary<string, string>
                {
                    ["psu_job_id"] = job.Id.ToString(),
                    ["psu_run_id"] = job.RunId?.ToString("N") ?? string.Empty
                },
                _logger);

            var protocol = new IntegratedProtocol(executionCallback);
            var host = new AutomationHost(protocol, _universalClient);

            _logger.LogInformation("Opening PowerShell remoting runspace for job {JobId} over gRPC transport to remote agent {AgentName}.", job.Id, job.ComputerName);
            ExecuteScriptResponse response;
            // The using block disposes the runspace, and the cleanup in the finally below runs
            // first, before the completion message is awaited.
            using (var runspace = RunspaceFactory.CreateRunspace(connectionInfo, host, TypeTable.LoadDefaultTypeFiles(), null, "Job"))
            {
                runspace.Open();
                // The repository is initialized before any script is copied into it through the
                // same runspace.
                await _repositoryService.InitializeRepositoryAsync(runspace);
                try
                {
                    // The wait is limited to 5 seconds. On timeout the job still runs, ProcessId
                    // keeps its previous value, and only a debug entry is logged.
                    var started = await startedTask.WaitAsync(TimeSpan.FromSeconds(5));
                    job.ProcessId = started.ProcessId;
                    // Writes only the ProcessId column of the job row.
                    await _database.GetTable<PSU.Job>().UpdateAsync(job, x => x.ProcessId);
                    _logger.LogInformation("Remote agent {AgentName} started PowerShell process {ProcessId} for job {JobId}.", job.ComputerName, started.ProcessId, job.Id);
                }
                catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
                {
                    _logger.LogDebug(ex, "Timed out waiting for process started message for remote agent job {JobId} on {AgentName}.", job.Id, job.ComputerName);
                }

                // JobService runs the environment startup scripts itself. It reads their paths
                // from the request, which the two copy calls below rewrite to agent paths, so the
                // copies must happen before ExecuteScript is called.
                var jobService = new JobService(protocol, _universalClient, new PSULogger(_logger), runspace, null, null, runEnvironmentStartupScripts: true);
                RemoteAgentScriptCopy? remoteScript = null;
                RemoteAgentStartupScriptCopy? remoteStartupScripts = null;
                try
                {
                    // Both calls mutate request.Environment in place. If the startup copy throws,
                    // remoteStartupScripts stays null and that method has already removed its own
                    // partial directory.
                    remoteStartupScripts = await CopyEnvironmentStartupScriptsToRemoteAgentAsync(job, request, runspace);
                    remoteScript = await CopyScriptToRemoteAgentAsync(job, request, runspace);
                    response = await jobService.ExecuteScript(request);
                }
                finally
                {
                    // Runs even when copying or execution throws, so copied files do not stay on
                    // the agent unless settings ask for it.
                    var settings = _database.GetTable<Settings>().FirstOrDefault();
                    // With no settings row, settings is null, the expression becomes null ?? true,
                    // and cleanup runs. Only KeepRunScriptsOnAgent = true skips it.
                    if (!settings?.KeepRunScriptsOnAgent ?? true)
                    {
                        // A null remoteScript compares as not equal to false and is skipped. A
                        // script that already existed in the repository before the copy
                        // (ExplicitlyInstalled true) is left in place.
                        if (remoteScript?.ExplicitlyInstalled == false)
                        {
                            await RemoveRemoteScriptAsync(job, remoteScript.RepositoryRelativePath, runspace);
                        }

                        if (remoteStartupScripts != null)
                        {
                            // Removes the whole per-job startup directory in one call rather than
                            // each copied file.
                            await RemoveRemoteScriptAsync(job, remoteStartupScripts.RepositoryRelativePath, runspace);
                        }
                    }
                }
            }

            try
            {
                // Waits up to 10 seconds. An agent error message turns a successful response into
                // a failure; a response that has already failed keeps its own error.
                var completed = await completedTask.WaitAsync(TimeSpan.FromSeconds(10));
                if (!string.IsNullOrWhiteSpace(completed.ErrorMessage) && response.Success)
                {
                    response.Success = false;
                    response.Error = completed.ErrorMessage;
                }
            }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
            {
                _logger.LogDebug(ex, "Timed out waiting for remote agent job completion message for job {JobId}.", job.Id);
            }

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Remote agent execution failed for job {JobId} on {AgentName}.", job.Id, job.ComputerName);
            return new ExecuteScriptResponse
            {
                Success = false,
                Error = ex.Message
            };
        }
    }


    /// <summary>
    /// Copies only the job script of ScriptBlock jobs that carry a startup script and no module;
    /// every other case returns null and leaves the request unchanged. A missing local file is also
    /// skipped.
    /// </summary>
    private async Task<RemoteAgentScriptCopy?> CopyScriptToRemoteAgentAsync(PSU.Job job, ExecuteScriptRequest request, Runspace runspace)
    {
        if (job.Type != JobType.ScriptBlock || request.Environment?.StartupScript == null || request.Module.IsNotNullOrEmpty())
        {
            return null;
        }

        var localScriptPath = request.Environment.StartupScript;
        if (!File.Exists(localScriptPath))
        {
            _logger.LogDebug("Skipping remote script copy for job {JobId} because local script path {ScriptPath} does not exist.", job.Id, localScriptPath);
            return null;
        }

        // The repository name comes from job.ScriptFullPath when it is set, otherwise from the
        // local file name. So the same script maps to the same repository path on every run.
        var fileName = job.ScriptFullPath.IsNotNullOrEmpty() ? job.ScriptFullPath : Path.GetFileName(localScriptPath);
        var relativePath = RemoteAgentRepositoryService.GetScriptRepositoryRelativePath(fileName!);
        // Checked before copying: true means the path was already in the agent repository, and the
        // cleanup in ExecuteScript then leaves it alone.
        var explicitlyInstalled = await _repositoryService.TestRepositoryPathAsync(runspace, relativePath);
        var remotePath = await _repositoryService.CopyFileToRepositoryAsync(runspace, localScriptPath, relativePath);
        // JobService will now run the agent's copy instead of the server-side path.
        request.Environment.StartupScript = remotePath;

        _logger.LogInformation("Copied script {ScriptPath} to remote agent repository path {RemoteScriptPath} for job {JobId} over the PowerShell remoting runspace.", localScriptPath, remotePath, job.Id);
        return new RemoteAgentScriptCopy(remotePath, relativePath, explicitlyInstalled);
    }

    /// <summary>
    /// Copies the process startup script and the ordered startup scripts into a directory reserved
    /// for this job id. It returns a handle to that directory only when something was actually
    /// copied, and null otherwise, which ExecuteScript uses to decide whether to remove anything.
    /// </summary>
    private async Task<RemoteAgentStartupScriptCopy?> CopyEnvironmentStartupScriptsToRemoteAgentAsync(PSU.Job job, ExecuteScriptRequest request, Runspace runspace)
    {
        var environment = request.Environment?.Environment;
        if (environment == null)
        {
            return null;
        }

        var startupScripts = environment.StartupScript ?? new List<string>();
        if (string.IsNullOrWhiteSpace(environment.ProcessStartupScript) && startupScripts.Count == 0)
        {
            return null;
        }

        // A per-job directory, so concurrent jobs cannot overwrite each other's startup scripts
        // and cleanup can remove everything at once.
        var startupDirectory = RemoteAgentRepositoryService.GetScriptRepositoryRelativePath($".startup/{job.Id}");
        var remotePaths = new List<string>();

        try
        {
            if (!string.IsNullOrWhiteSpace(environment.ProcessStartupScript))
            {
                // A missing local file returns null here, so ProcessStartupScript is set to null
                // rather than keeping a server path the agent cannot reach.
                var remotePath = await CopyEnvironmentStartupScriptToRemoteAgentAsync(job, environment.ProcessStartupScript!, startupDirectory, "process", runspace);
                environment.ProcessStartupScript = remotePath;
            }

            for (var index = 0; index < startupScripts.Count; index++)
            {
                // Index prefixes keep names unique and preserve order. For job 7 with scripts
                // a.ps1 and a.ps1 from different folders, the copies are "0-a.ps1" and "1-a.ps1"
                // under the startup directory.
                var remotePath = await CopyEnvironmentStartupScriptToRemoteAgentAsync(job, startupScripts[index], startupDirectory, index.ToString(), runspace);
                // Local files that do not exist are dropped, so the rewritten list can be shorter
                // than the original.
                if (remotePath != null)
                {
                    remotePaths.Add(remotePath);
                }
            }
        }
        catch
        {
            // Removes what was already copied before rethrowing, because ExecuteScript never
            // receives a handle to this directory when this method throws.
            await RemoveRemoteScriptAsync(job, startupDirectory, runspace);
            throw;
        }

        // Replaces the server paths with agent paths, or with an empty list when none of the files
        // existed.
        environment.StartupScript = remotePaths;
        return remotePaths.Count > 0 || !string.IsNullOrWhiteSpace(environment.ProcessStartupScript)
            ? new RemoteAgentStartupScriptCopy(startupDirectory)
            : null;
    }

    private async Task<string?> CopyEnvironmentStartupScriptToRemoteAgentAsync(PSU.Job job, string localPath, string startupDirectory, string name, Runspace runspace)
    {
        if (!File.Exists(localPath))
        {
            _logger.LogDebug("Skipping remote environment startup script copy for job {JobId} because local script path {ScriptPath} does not exist.", job.Id, localPath);
            return null;
        }

        // With name "process" and local path C:\s\init.ps1, the file is named "process-init.ps1"
        // and placed at "{startupDirectory}/process-init.ps1".
        var fileName = $"{name}-{Path.GetFileName(localPath)}";
        var relativePath = $"{startupDirectory}/{fileName}";
        var remotePath = await _repositoryService.CopyFileToRepositoryAsync(runspace, localPath, relativePath);
        _logger.LogInformation("Copied environment startup script {ScriptPath} to remote agent repository path {RemoteScriptPath} for job {JobId} over the PowerShell remoting runspace.", localPath, remotePath, job.Id);
        return remotePath;
    }

    /// <summary>
    /// Best-effort removal: an empty path is ignored, and failures are logged as warnings and
    /// swallowed. This way, cleanup inside ExecuteScript's finally never replaces the job's result
    /// or exception.
    /// </summary>
    private async Task RemoveRemoteScriptAsync(PSU.Job job, string repositoryRelativePath, Runspace runspace)
    {
        if (string.IsNullOrWhiteSpace(repositoryRelativePath))
        {
            return;
        }

        try
        {
            await _repositoryService.RemoveRepositoryPathAsync(runspace, repositoryRelativePath);
            _logger.LogDebug("Removed remote script repository path {RepositoryRelativePath} for job {JobId}.", repositoryRelativePath, job.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove remote script repository path {RepositoryRelativePath} for job {JobId}.", repositoryRelativePath, job.Id);
        }
    }

    /// <summary>
    /// Runs a script on the given runspace on a thread-pool thread, passing positional arguments.
    /// The first error record becomes the exception message when the run had errors. For T = object
    /// it returns default; otherwise it casts the first output's BaseObject, and First throws when
    /// there is no output.
    /// </summary>
    private static async Task<T> InvokeRemotePowerShellAsync<T>(Runspace runspace, string script, params object[] arguments)
    {
        using var powerShell = PowerShell.Create();
        powerShell.Runspace = runspace;
        powerShell.AddScript(script);
        foreach (var argument in arguments)
        {
            powerShell.AddArgument(argument);
        }

        var output = await Task.Run(() => powerShell.Invoke());
        if (powerShell.HadErrors)
        {
            throw new Exception(powerShell.Streams.Error.FirstOrDefault()?.ToString() ?? "Unknown remote PowerShell error.");
        }

        if (typeof(T) == typeof(object))
        {
            return default!;
        }

        return (T)output.First().BaseObject;
    }

    /// <summary>
    /// Runs the import as a standalone agent process through StartProcess with its own correlation
    /// id, separate from the job's runspace. It returns without doing anything when there is no
    /// connection, no virtual environment, or no download URL.
    /// </summary>
    private async Task ImportRemoteVirtualEnvironmentAsync(PSU.ExecutionEnvironment environment)
    {
        if (_connection == null || !MultiPwshEnvironment.UsesVirtualEnvironment(environment))
        {
            return;
        }

        // A container on the agent cannot reach the server's loopback address, so a localhost API
        // URL is rewritten for it.
        var apiUrl = environment.Type == EnvironmentType.Container
            ? ResolveContainerApiUrl(_apiUrlService.GetApiUrl())
            : _apiUrlService.GetApiUrl();
        var importUrl = await _multiPwshService.CreateRemoteVirtualEnvironmentDownloadUrlAsync(environment, apiUrl).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(importUrl))
        {
            return;
        }

        var virtualEnvironmentName = MultiPwshEnvironment.GetVirtualEnvironmentName(environment);
        var importCorrelationId = $"psu-venv-import-{Guid.NewGuid():N}";
        // The completion waiter is obtained before StartProcess is sent.
        var completedTask = _connection.WaitForProcessCompletedAsync(importCorrelationId, CancellationToken.None);
        await _connection.SendAsync(new()
        {
            RequestId = Guid.NewGuid().ToString("N"),
            StartProcess = new()
            {
                CorrelationId = importCorrelationId,
                Executable = GetAgentConfiguredPwshExecutablePath(),
                WorkingDirectory = ".",
                Arguments =
                {
                    ResolveRemoteVirtualEnvironmentImportArguments(importUrl, virtualEnvironmentName, _connection.IsWindows, environment.Type == EnvironmentType.Container)
                },
                Metadata =
                {
                    ["operation"] = "multi-pwsh-venv-import",
                    ["venv"] = virtualEnvironmentName
                }
            }
        }, CancellationToken.None).ConfigureAwait(false);

        Daldevel.Psu.Agent.Protocol.ProcessCompleted completed;
        try
        {
            // Allows two minutes for download and import. On timeout the agent is told to kill the
            // process and the TimeoutException is rethrown, which ExecuteScript turns into a
            // failed response.
            completed = await completedTask.WaitAsync(TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            await _connection.SendAsync(new()
            {
                RequestId = Guid.NewGuid().ToString("N"),
                StopProcess = new()
                {
                    CorrelationId = importCorrelationId,
                    KillProcess = true
                }
            }, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        if (completed.ExitCode == 0)
        {
            return;
        }

        // A nonzero exit code whose message says the environment or destination already exists is
        // treated as success. Any other failure throws with the agent's message.
        if (completed.ErrorMessage.Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
            completed.ErrorMessage.Contains("destination exists", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug("Remote multi-pwsh virtual environment {VirtualEnvironmentName} already exists on agent.", virtualEnvironmentName);
            return;
        }

        throw new InvalidOperationException($"Failed to import remote multi-pwsh virtual environment {virtualEnvironmentName}: {completed.ErrorMessage}");
    }

    internal static string ResolveContainerApiUrl(string apiUrl)
    {
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri) || !uri.IsLoopback)
        {
            return apiUrl;
        }

        var builder = new UriBuilder(uri)
        {
            Host = "host.docker.internal"
        };

        return builder.Uri.ToString().TrimEnd('/');
    }

    internal static string? ResolveWorkingDirectory(PSU.ExecutionEnvironment environment, string? requestedWorkingDirectory)
    {
        return environment.Type switch
        {
            // Containers always run against the mounted scripts repository. Avoid preserving
            // the controller host cwd, which is not meaningful inside the container.
            EnvironmentType.Container => ".",
            _ => requestedWorkingDirectory ?? Environment.CurrentDirectory
        };
    }

    /// <summary>
    /// Uses the server's own OS in place of the agent's.
    /// </summary>
    internal static string ResolvePowerShellExecutable(PSU.ExecutionEnvironment environment)
    {
        return ResolvePowerShellExecutable(environment, OperatingSystem.IsWindows());
    }

    /// <summary>
    /// Checks run in order: container, isolated, the integrated environment or a path ending in
    /// Universal.Server(.exe), an explicit path, and finally a fallback. For example, a Path of
    /// "C:\PSU\Universal.Server.exe" yields the empty string, which lets the agent choose its
    /// configured pwsh.
    /// </summary>
    internal static string ResolvePowerShellExecutable(PSU.ExecutionEnvironment environment, bool isWindowsAgent)
    {
        if (environment.Type == EnvironmentType.Container)
        {
            return GetRemoteContainerMultiPwshExecutablePath(isWindowsAgent);
        }

        if (environment.Type == EnvironmentType.Isolated)
        {
            return GetRemoteMultiPwshExecutablePath(isWindowsAgent);
        }

        if (environment.Name.EqualsIgnoreCase("integrated") ||
            environment.Path.EndsWithIgnoreCase("Universal.Server") ||
            environment.Path.EndsWithIgnoreCase("Universal.Server.exe"))
        {
            return GetAgentConfiguredPwshExecutablePath();
        }

        if (!string.IsNullOrWhiteSpace(environment.Path))
        {
            return environment.Path!;
        }

        return GetAgentConfiguredPwshExecutablePath();
    }

    /// <summary>
    /// Uses the server's own OS in place of the agent's and assumes a non-container target.
    /// </summary>
    internal static IReadOnlyList<string> ResolveRemoteVirtualEnvironmentImportArguments(string importUrl, string virtualEnvironmentName)
    {
        return ResolveRemoteVirtualEnvironmentImportArguments(importUrl, virtualEnvironmentName, OperatingSystem.IsWindows());
    }

    /// <summary>
    /// The script downloads the archive to a temp file, runs "multi-pwsh venv import &lt;name&gt;
    /// &lt;archive&gt;", and exits with multi-pwsh's nonzero code. The finally block deletes the
    /// archive even when the download or import fails.
    /// </summary>
    internal static IReadOnlyList<string> ResolveRemoteVirtualEnvironmentImportArguments(string importUrl, string virtualEnvironmentName, bool isWindowsAgent, bool isContainer = false)
    {
        // The URL, the multi-pwsh path and the venv name are passed as $args 0 to 2 of a script
        // block, each as base64 text decoded at run time, so their contents are never parsed as code.
        const string command = """
            $ErrorActionPreference = 'Stop'
            $archivePath = [System.IO.Path]::Combine([System.IO.Path]::GetTempPath(), ('psu-venv-' + [System.Guid]::NewGuid().ToString('N') + '.zip'))
            try {
                Invoke-WebRequest -Uri $args[0] -OutFile $archivePath -UseBasicParsing
                & $args[1] 'venv' 'import' $args[2] $archivePath
                if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
            }
            finally {
                Remove-Item -LiteralPath $archivePath -Force -ErrorAction SilentlyContinue
            }
            """;

        // Containers use the container-specific multi-pwsh location; only on non-Windows agents
        // does it differ from the local relative path.
        var multiPwshPath = isContainer ? GetRemoteContainerMultiPwshExecutablePath(isWindowsAgent) : GetRemoteMultiPwshExecutablePath(isWindowsAgent);

        // The script block is invoked with &, and the three decode expressions follow it as its
        // $args[0], $args[1] and $args[2].
        return new[]
        {
            "-NoLogo",
            "-NoProfile",
            "-NonInteractive",
            "-Command",
            $"& {{\n{command}\n}} {EncodeCommandArgument(importUrl)} {EncodeCommandArgument(multiPwshPath)} {EncodeCommandArgument(virtualEnvironmentName)}"
        };
    }

    /// <summary>
    /// Wraps the UTF-8 bytes of the value in a base64 literal that is decoded at run time. For
    /// example, "abc" becomes 'YWJj' inside the expression. Base64 output contains no single quote,
    /// so the value can never close the quoted literal.
    /// </summary>
    private static string EncodeCommandArgument(string value)
    {
        var encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
        return "([System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String('" + encoded + "')))";
    }

    /// <summary>
    /// Relative paths, resolved against the agent process's working directory; the venv import sets
    /// that to ".".
    /// </summary>
    private static string GetRemoteMultiPwshExecutablePath(bool isWindowsAgent)
    {
        return isWindowsAgent
            ? ".\\multi-pwsh.exe"
            : "./multi-pwsh";
    }

    /// <summary>
    /// On Windows the container path matches the non-container one; elsewhere it is an absolute
    /// path inside the container image.
    /// </summary>
    private static string GetRemoteContainerMultiPwshExecutablePath(bool isWindowsAgent)
    {
        return isWindowsAgent
            ? ".\\multi-pwsh.exe"
            : "/usr/local/bin/multi-pwsh";
    }

    private static string GetAgentConfiguredPwshExecutablePath()
    {
        // Empty Path lets the agent use its normal configuration and command-line/PATH discovery.
        return string.Empty;
    }

    /// <summary>
    /// Containers always use "host pwsh", while isolated environments use "host &lt;version&gt;"
    /// and throw when the version is blank. Other environments get only the three flags. For
    /// example, isolated version "7.4.1" with Virtual set produces host, 7.4.1, -venv,
    /// &lt;name&gt;, -NoLogo, -NoProfile, -s. Containers decide on -venv through
    /// UsesVirtualEnvironment, isolated ones through environment.Virtual.
    /// </summary>
    internal static IReadOnlyList<string> ResolvePowerShellArguments(PSU.ExecutionEnvironment environment)
    {
        if (environment.Type == EnvironmentType.Container)
        {
            var containerArguments = new List<string>
            {
                "host",
                "pwsh"
            };

            if (MultiPwshEnvironment.UsesVirtualEnvironment(environment))
            {
                containerArguments.Add("-venv");
                containerArguments.Add(MultiPwshEnvironment.GetVirtualEnvironmentName(environment));
            }

            containerArguments.AddRange(new[]
            {
                "-NoLogo",
                "-NoProfile",
                "-s"
            });

            return containerArguments;
        }

        if (environment.Type != EnvironmentType.Isolated)
        {
            return new[] { "-NoLogo", "-NoProfile", "-s" };
        }

        if (string.IsNullOrWhiteSpace(environment.PowerShellVersion))
        {
            throw new InvalidOperationException("Isolated environments require a PowerShell version.");
        }

        var version = environment.PowerShellVersion!;

        var arguments = new List<string>
        {
            "host",
            version
        };

        if (environment.Virtual)
        {
            arguments.Add("-venv");
            arguments.Add(MultiPwshEnvironment.GetVirtualEnvironmentName(environment));
        }

        arguments.AddRange(new[]
        {
            "-NoLogo",
            "-NoProfile",
            "-s"
        });

        return arguments;
    }

    /// <summary>
    /// Sends a kill request for the job's process and returns without waiting for the agent to
    /// confirm. It does nothing before ExecuteScript has found a connection.
    /// </summary>
    public async Task CancelJobAsync()
    {
        if (_connection == null || _correlationId == null)
        {
            return;
        }

        await _connection.SendAsync(new Daldevel.Psu.Agent.Protocol.ServerMessage
        {
            RequestId = Guid.NewGuid().ToString("N"),
            StopProcess = new Daldevel.Psu.Agent.Protocol.StopProcess
            {
                CorrelationId = _correlationId,
                KillProcess = true
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Nothing to release here: the runspace is disposed within ExecuteScript, and the connection
    /// comes from the registry.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// ExplicitlyInstalled records that the repository path existed before the copy, which tells
    /// cleanup to keep it.
    /// </summary>
    private sealed record RemoteAgentScriptCopy(string RemotePath, string RepositoryRelativePath, bool ExplicitlyInstalled);

    /// <summary>
    /// Names the per-job startup directory, which cleanup removes as a whole.
    /// </summary>
    private sealed record RemoteAgentStartupScriptCopy(string RepositoryRelativePath);
}
