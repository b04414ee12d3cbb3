/*
 * Runs the server executable with repository-switch options, waits for it to exit and returns its
 * exit code. The settings from AdminSettings.Load decide which configuration arguments the server
 * receives. ResolveServerExecutable decides whether the server is started directly or through
 * dotnet.
 */
using System;
using System.CommandLine;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PSUCLI;

// Delegates to the server executable installed next to the CLI so that the server applies the switch
// with the same configuration it would run with.
public class SwitchToRepositoryHandler : ICommandOptionsHandler<SwitchToRepositoryOptions>
{
    public async Task<int> HandleAsync(SwitchToRepositoryOptions options, CancellationToken cancellationToken)
    {
        var settings = AdminSettings.Load(options.AppSettings);

        var executable = ResolveServerExecutable(out var useDotnet);

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false
        };

        // Scripts run by the server process are not blocked by the execution policy.
        startInfo.Environment["PSExecutionPolicyPreference"] = "Bypass";

        // When the server is started through dotnet, the dll path must come first so that dotnet
        // runs it and passes the later arguments to the server.
        if (useDotnet)
        {
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Universal.Server.dll"));
        }

        // If recorded server arguments exist, they are passed unchanged and the separate
        // --appsettings pair is not added.
        if (settings.ServerArguments is { Count: > 0 })
        {
            foreach (var argument in settings.ServerArguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
        }
        else if (settings.AppSettingsWasPassedAsArgument && settings.AppSettingsPath is not null)
        {
            startInfo.ArgumentList.Add("--appsettings");
            startInfo.ArgumentList.Add(settings.AppSettingsPath);
        }

        startInfo.ArgumentList.Add("--switch-to-repository=true");

        if (options.BackupPath is not null)
        {
            startInfo.ArgumentList.Add("--switch-to-repository-backup-path");
            // A relative backup path is resolved against the CLI's current directory before it is
            // passed to the server.
            startInfo.ArgumentList.Add(Path.GetFullPath(options.BackupPath));
        }

        if (options.Force)
        {
            startInfo.ArgumentList.Add("--switch-to-repository-force=true");
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Failed to start the PowerShell Universal server process.");

        // Cancelling stops the wait by throwing, but it does not end the server process.
        await process.WaitForExitAsync(cancellationToken);

        return process.ExitCode;
    }

    private static string ResolveServerExecutable(out bool useDotnet)
    {
        // The apphost has an .exe extension only on Windows.
        var apphostName = OperatingSystem.IsWindows() ? "Universal.Server.exe" : "Universal.Server";
        var apphost = Path.Combine(AppContext.BaseDirectory, apphostName);

        if (File.Exists(apphost))
        {
            useDotnet = false;
            return apphost;
        }

        // Without an apphost, the framework-dependent dll is started through the dotnet host.
        var assembly = Path.Combine(AppContext.BaseDirectory, "Universal.Server.dll");
        if (File.Exists(assembly))
        {
            useDotnet = true;
            return "dotnet";
        }

        throw new FileNotFoundException("The PowerShell Universal server executable was not found next to psu.");
    }
}
