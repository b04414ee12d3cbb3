using Microsoft.AspNetCore.Builder;
using Xunit;

// The log pipeline is one process-wide sink (Serilog's static Log and DelegateLogEventSink), so
// servers started by different tests must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Universal.Tests.Diagnostics;

/// <summary>
/// One real server (Program.CreateApplication) for the diagnostics tests, on a temporary data
/// folder with its system log in that folder and the custom health checks in the repository.
/// </summary>
public sealed class TestServer : IAsyncLifetime
{
    public const string HealthChecks = """
        New-PSUHealthCheck -Name 'Failing script' -ScriptBlock { throw 'the service is down' }
        New-PSUHealthCheck -Name 'Passing script' -ScriptBlock { [PowerShellUniversal.HealthCheck]@{ Status = 'Warning'; Message = 'almost full' } }
        """;

    public string Folder { get; } = Directory.CreateTempSubdirectory("psu-diag-").FullName;
    public WebApplication App { get; private set; }
    public string LogFolder => Path.Combine(Folder, "Logs");

    public async Task InitializeAsync()
    {
        var universal = Directory.CreateDirectory(Path.Combine(Folder, "Repository", ".universal")).FullName;
        File.WriteAllText(Path.Combine(universal, "healthChecks.ps1"), HealthChecks);
        App = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(Folder, "psu.db")}",
            $"--Data:RepositoryPath={Path.Combine(Folder, "Repository")}",
            $"--SystemLogPath={Path.Combine(LogFolder, "systemLog.txt")}"
        });
        await App.StartAsync();
    }

    /// <summary>The text of the system log files (daily files: systemLogYYYYMMDD.txt).</summary>
    public string ReadSystemLog() => string.Concat(Directory.GetFiles(LogFolder).Select(file =>
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }));

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Diagnostics")]
public class DiagnosticsCollection : ICollectionFixture<TestServer>
{
}
