/*
 * Creates and manages the PowerShell runspaces behind SecretManagement calls. GetRunspace builds
 * either an in-process runspace or one hosted by a separate PowerShellUniversal.Host process; both
 * use a module path built from the app's Modules folders and the inherited PSModulePath.
 * CreateSecretManagementRunspace falls back from out-of-process to in-process.
 * UseSecretManagementPowerShell hands each operation to the runspace holder with the configured
 * mode, a setup callback that registers the default vaults, and error logging. Cleanup of the
 * shared holder is hooked once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.PowerShell;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Secrets;

public partial class SecretManagerService
{
    /// <summary>
    /// The host process is returned as the IDisposable so the caller can dispose it with the
    /// runspace; the in-process branch returns null for it.
    /// </summary>
    private static (Runspace Runspace, IDisposable? Host) GetRunspace(bool useOutOfProcess = false)
    {
        if (useOutOfProcess)
        {
            PowerShellProcessInstance? psProcess = null;
            Runspace? runspace = null;

            try
            {
                // The process StartInfo is rewritten before the runspace opens, so it launches the
                // located host executable with --secretManagement, a Bypass execution policy and
                // the assembled module path.
                psProcess = new PowerShellProcessInstance();
                ProcessStartInfo startInfo = psProcess.Process.StartInfo;
                startInfo.FileName = GetSecretManagementHostPath();
                startInfo.WorkingDirectory = AppContext.BaseDirectory;
                startInfo.ArgumentList.Add("--secretManagement");
                startInfo.Environment["PSExecutionPolicyPreference"] = "Bypass";
                SetPowerShellModulePath(startInfo);

                runspace = RunspaceFactory.CreateOutOfProcessRunspace(TypeTable.LoadDefaultTypeFiles(), psProcess);
                runspace.Name = "SecretManagerService";
                runspace.Open();

                return (runspace, psProcess);
            }
            catch
            {
                // The runspace is disposed first, and the finally still disposes the process if
                // that throws, before the original exception is rethrown.
                try
                {
                    runspace?.Dispose();
                }
                finally
                {
                    psProcess?.Dispose();
                }

                throw;
            }
        }

        var iss = InitialSessionState.CreateDefault2();
        iss.AuthorizationManager = new AuthorizationManager("Microsoft.PowerShell");
        iss.EnvironmentVariables.Add(new SessionStateVariableEntry("PSModulePath", GetPowerShellModulePath(), null));

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            iss.ExecutionPolicy = ExecutionPolicy.Unrestricted;
        }

        var inProcessRunspace = RunspaceFactory.CreateRunspace(iss);
        inProcessRunspace.Name = "SecretManagerService";
        inProcessRunspace.Open();

        return (inProcessRunspace, null);
    }

    private static void SetPowerShellModulePath(ProcessStartInfo startInfo)
    {
        startInfo.Environment["PSModulePath"] = GetPowerShellModulePath();
    }

    /// <summary>
    /// Order sets precedence: the base directory's Modules, the assembly directory's Modules, then
    /// inherited PSModulePath entries. Missing directories are dropped, and duplicates are removed
    /// case-insensitively, keeping the first. With base directory /app/ and the assembly in /app,
    /// both entries become /app/Modules and only one remains.
    /// </summary>
    private static string GetPowerShellModulePath()
    {
        var modulePaths = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "Modules")
        };

        var assemblyLocation = typeof(SecretManagerService).Assembly.Location;
        if (!string.IsNullOrWhiteSpace(assemblyLocation) && Path.GetDirectoryName(assemblyLocation) is { } assemblyDirectory)
        {
            modulePaths.Add(Path.Combine(assemblyDirectory, "Modules"));
        }

        modulePaths.AddRange((Environment.GetEnvironmentVariable("PSModulePath") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        return string.Join(Path.PathSeparator, modulePaths
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Candidates are tried in order: Hosts/7.5, then the base directory itself, then the same two
    /// under the assembly directory when it differs; the first existing file wins. If none exists,
    /// the exception names the first candidate.
    /// </summary>
    private static string GetSecretManagementHostPath()
    {
        var hostName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "PowerShellUniversal.Host.exe"
            : "PowerShellUniversal.Host";
        var appDirectory = AppContext.BaseDirectory;
        var candidates = new List<string>
        {
            Path.Combine(appDirectory, "Hosts", "7.5", hostName),
            Path.Combine(appDirectory, hostName)
        };

        var assemblyDirectory = Path.GetDirectoryName(typeof(SecretManagerService).Assembly.Location);
        if (!string.IsNullOrWhiteSpace(assemblyDirectory) && !assemblyDirectory.Equals(appDirectory, StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(Path.Combine(assemblyDirectory, "Hosts", "7.5", hostName));
            candidates.Add(Path.Combine(assemblyDirectory, hostName));
        }

        var hostPath = candidates.FirstOrDefault(File.Exists);
        if (hostPath != null)
        {
            return hostPath;
        }

        throw new FileNotFoundException("PowerShellUniversal.Host was not found.", candidates.First());
    }

    private static (Runspace Runspace, IDisposable? Host) CreateSecretManagementRunspace(bool useOutOfProcess)
    {
        if (!useOutOfProcess)
        {
            return GetRunspace();
        }

        try
        {
            return GetRunspace(useOutOfProcess: true);
        }
        catch
        {
            return GetRunspace();
        }
    }

    private bool UseOutOfProcessSecretManagement()
    {
        // Read on every call, so a reloaded setting applies to the next operation.
        return _configuration.GetValue<bool>("Secrets:SecretManagement:OutOfProcess", false);
    }

    private static bool RegisterSecretManagementRunspaceCleanup(IHostApplicationLifetime? applicationLifetime)
    {
        // Interlocked.Exchange lets only the first caller in the process attach handlers. Later
        // callers, even ones passing a different applicationLifetime, return true without
        // registering anything.
        if (Interlocked.Exchange(ref _cleanupRegistrationState, 1) != 0)
        {
            return true;
        }

        if (applicationLifetime != null)
        {
            applicationLifetime.ApplicationStopping.Register(DisposeSecretManagementRunspace);
        }

        // These hooks reset the shared runspaces on context unload and process exit, even when no
        // lifetime was supplied.
        System.Runtime.Loader.AssemblyLoadContext.Default.Unloading += _ => DisposeSecretManagementRunspace();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => DisposeSecretManagementRunspace();

        return true;
    }

    private static void DisposeSecretManagementRunspace()
    {
        // Only the static SharedRunspaces are reset; runspaces injected through the constructor
        // are untouched.
        SharedRunspaces.Reset();
    }

    private TResult UseSecretManagementPowerShell<TResult>(
        Func<PowerShell, TResult> action,
        string operation,
        bool useValidationRunspace = false)
    {
        // The finally logs PowerShell errors even when the action throws, tagged with the
        // operation label.
        return _runspaces.Execute(UseOutOfProcessSecretManagement(), useValidationRunspace, RegisterDefaultVaultsCore, ex => _logger?.LogWarning(ex, "Could not use the isolated SecretManagement validation host; vault checks will share the foreground runspace."), powerShell =>
        {
            try
            {
                return action(powerShell);
            }
            finally
            {
                LogPowerShellErrors(powerShell, operation);
            }
        });
    }

    private void LogPowerShellErrors(PowerShell powerShell, string operation)
    {
        // When HadErrors is set but no error records remain, one message still records the
        // operation name.
        if (!powerShell.HadErrors)
        {
            return;
        }

        var errors = powerShell.Streams.Error.ToList();
        if (errors.Count == 0)
        {
            _logger?.LogError("PowerShell reported errors during {Operation}, but no error records were available.", operation);
            return;
        }

        foreach (var error in errors)
        {
            _logger?.LogError(error.Exception, "PowerShell error during {Operation}: {Error}", operation, error);
        }
    }

    private void RegisterDefaultVaultsCore(PowerShell powerShell)
    {
        // For each supported default vault this queues a module import, a Register-SecretVault
        // call and the vault's own Configure statements. -AllowClobber replaces any existing
        // registration of that name. One Invoke then runs all of them in order.
        foreach (var vault in _defaultSecretManagementVaults.Where(m => m.Supported))
        {
            powerShell.AddStatement().AddScript($"Import-Module Microsoft.PowerShell.SecretManagement");
            powerShell.AddStatement().AddScript($"Register-SecretVault -Name '{vault.Name}' -Module '{vault.Module}' -AllowClobber");
            vault.Configure(powerShell, _configurationService);
        }

        powerShell.Invoke();

        // Error records are not tied to a vault, so each supported vault name is logged, then each
        // record with its exception.
        if (powerShell.HadErrors)
        {
            // log error
            foreach (var vault in _defaultSecretManagementVaults.Where(m => m.Supported))
            {
                _logger?.LogError("Error registering vault " + vault.Name);
            }

            foreach (var error in powerShell.Streams.Error)
            {
                _logger?.LogError(error.Exception, "Exception:");
            }
        }
    }
}
