using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The multi-pwsh tool, which installs side-by-side PowerShell versions and per-environment
/// virtual environments (Isolated environments). It is an outside program: found on the PATH,
/// else reported unavailable, and every change refuses while it is missing. The installed versions
/// are what "multi-pwsh list" prints (name, version and path per line).
/// </summary>
public class MultiPwshService : IMultiPwshService
{
    private static string ExecutableName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "multi-pwsh.exe" : "multi-pwsh";

    public string GetExecutablePath()
    {
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, ExecutableName))
            .FirstOrDefault(File.Exists);
    }

    public Task<MultiPwshAvailability> GetAvailabilityAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        var path = GetExecutablePath();
        return Task.FromResult(new MultiPwshAvailability(path != null, path == null ? $"{ExecutableName} was not found on the PATH." : null));
    }

    public async Task<bool> CanInstallAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        return (await GetAvailabilityAsync(refresh, cancellationToken)).IsAvailable;
    }

    public async Task<IReadOnlyList<PowerShellVersionInfo>> GetPowerShellVersionsAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        if (GetExecutablePath() == null)
            return Array.Empty<PowerShellVersionInfo>();

        var output = await RunAsync(cancellationToken, "list");
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 3)
            .Select(parts => new PowerShellVersionInfo { Name = parts[0], Version = parts[1], Path = parts[2], CanRemove = true })
            .ToList();
    }

    public Task InstallAsync(string selector, CancellationToken cancellationToken = default) => RunAsync(cancellationToken, "install", selector);

    public Task RemoveAsync(string version, CancellationToken cancellationToken = default) => RunAsync(cancellationToken, "remove", version);

    public Task RemoveAsync(string version, string scope, CancellationToken cancellationToken = default) => RunAsync(cancellationToken, "remove", version, "--scope", scope);

    public Task EnsureVirtualEnvironmentAsync(ExecutionEnvironment environment, CancellationToken cancellationToken = default)
    {
        return RunAsync(cancellationToken, "venv", "create", MultiPwshEnvironment.GetVirtualEnvironmentName(environment));
    }

    public Task CleanupVirtualEnvironmentsAsync(CancellationToken cancellationToken = default) => RunAsync(cancellationToken, "venv", "prune");

    public Task<string> CreateRemoteVirtualEnvironmentDownloadUrlAsync(ExecutionEnvironment environment, string apiUrl, CancellationToken cancellationToken = default)
    {
        var name = Uri.EscapeDataString(MultiPwshEnvironment.GetVirtualEnvironmentName(environment));
        return Task.FromResult($"{apiUrl.TrimEnd('/')}/api/v1/environment/{name}/venv");
    }

    public async Task<VirtualEnvironmentArchiveResult> GetVirtualEnvironmentArchiveAsync(string environmentName, string appToken, string ifNoneMatch, CancellationToken cancellationToken = default)
    {
        var archive = Path.Combine(Path.GetTempPath(), $"psu-venv-{environmentName}.zip");
        await RunAsync(cancellationToken, "venv", "export", environmentName, archive);
        var eTag = "\"" + File.GetLastWriteTimeUtc(archive).Ticks.ToString("x") + "\"";
        return new VirtualEnvironmentArchiveResult(eTag, archive, eTag == ifNoneMatch);
    }

    private async Task<string> RunAsync(CancellationToken cancellationToken, params string[] arguments)
    {
        var path = GetExecutablePath() ?? throw new InvalidOperationException($"{ExecutableName} was not found on the PATH.");
        using var process = Process.Start(new ProcessStartInfo(path, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = await process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"multi-pwsh {string.Join(' ', arguments)} failed: {error}");
        return output;
    }
}
