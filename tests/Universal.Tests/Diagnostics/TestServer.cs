using Microsoft.AspNetCore.Builder;
using Xunit;

// The log pipeline is one process-wide sink (Serilog's static Log and DelegateLogEventSink), so
// servers started by different tests must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Universal.Tests.Diagnostics;

/// <summary>
/// The real server (Program.CreateApplication) on a temporary data folder, with its system log in
/// that folder.
/// </summary>
internal sealed class TestServer : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("psu-diag-").FullName;
    public WebApplication App { get; private set; }
    public string LogFolder => Path.Combine(Folder, "Logs");

    public static async Task<TestServer> StartAsync(params string[] args)
    {
        var server = new TestServer();
        server.App = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(server.Folder, "psu.db")}",
            $"--Data:RepositoryPath={Path.Combine(server.Folder, "Repository")}",
            $"--SystemLogPath={Path.Combine(server.LogFolder, "systemLog.txt")}"
        }.Concat(args).ToArray());
        await server.App.StartAsync();
        return server;
    }

    /// <summary>The text of the system log files (daily files: systemLogYYYYMMDD.txt).</summary>
    public string ReadSystemLog() => string.Concat(Directory.GetFiles(LogFolder).Select(file =>
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }));

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
