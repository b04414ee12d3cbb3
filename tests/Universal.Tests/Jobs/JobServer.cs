using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;

namespace Universal.Tests.Jobs;

/// <summary>
/// The server started as the program starts, on a temporary data folder whose repository holds
/// the given scripts (listed in .universal/scripts.ps1, which the server reads at start).
/// </summary>
internal sealed class JobServer : IAsyncDisposable
{
    private readonly string _folder;

    private JobServer(string folder, WebApplication app)
    {
        _folder = folder;
        App = app;
    }

    public WebApplication App { get; }

    public IDatabase Database => App.Services.GetRequiredService<IDatabase>();

    public static async Task<JobServer> StartAsync(params (string Name, string Content)[] scripts)
    {
        var folder = Directory.CreateTempSubdirectory("psu-jobs-").FullName;
        var repository = Path.Combine(folder, "Repository");
        Directory.CreateDirectory(Path.Combine(repository, ".universal"));
        foreach (var (name, content) in scripts)
            File.WriteAllText(Path.Combine(repository, name), content);
        File.WriteAllLines(Path.Combine(repository, ".universal", "scripts.ps1"), scripts.Select(m => $"New-PSUScript -Name '{m.Name}' -Path '{m.Name}'"));

        var app = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(folder, "psu.db")}",
            $"--Data:RepositoryPath={repository}"
        });
        await app.StartAsync();
        return new JobServer(folder, app);
    }

    public async Task<Job> WaitAsync(long jobId, Func<Job, bool> done, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var job = await Database.GetTable<Job>().GetAsync(jobId);
        while (!done(job) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            job = await Database.GetTable<Job>().GetAsync(jobId);
        }

        return job;
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
