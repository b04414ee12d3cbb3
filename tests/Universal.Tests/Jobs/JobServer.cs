using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;

namespace Universal.Tests.Jobs;

/// <summary>
/// The server started as the program starts, on a temporary data folder whose repository holds
/// the given scripts (listed in .universal/scripts.ps1, which the server reads at start) and
/// other configuration files; its gRPC services reached as an administrator's app token reaches them.
/// </summary>
internal sealed class JobServer : IAsyncDisposable
{
    private static readonly ClientFactory ClientFactory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
    private readonly string _folder;
    private GrpcChannel _channel;
    private readonly List<GrpcChannel> _otherChannels = new();

    private JobServer(string folder, WebApplication app)
    {
        _folder = folder;
        App = app;
    }

    public WebApplication App { get; }

    public IDatabase Database => App.Services.GetRequiredService<IDatabase>();

    public static Task<JobServer> StartAsync(params (string Name, string Content)[] scripts) => StartAsync(scripts, Array.Empty<(string, string)>());

    /// <param name="files">Other files, by their path in the repository (e.g. .universal/environments.ps1).</param>
    public static async Task<JobServer> StartAsync((string Name, string Content)[] scripts, (string Path, string Content)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("psu-jobs-").FullName;
        var repository = Path.Combine(folder, "Repository");
        Directory.CreateDirectory(Path.Combine(repository, ".universal"));
        foreach (var (name, content) in scripts)
            File.WriteAllText(Path.Combine(repository, name), content);
        File.WriteAllLines(Path.Combine(repository, ".universal", "scripts.ps1"), scripts.Select(m => $"New-PSUScript -Name '{m.Name}' -Path '{m.Name}'"));
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(repository, path)));
            File.WriteAllText(Path.Combine(repository, path), content);
        }

        var app = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(folder, "psu.db")}",
            $"--Data:RepositoryPath={repository}",
            $"--SystemLogPath={Path.Combine(folder, "Logs", "systemLog.txt")}"
        });
        await app.StartAsync();
        return new JobServer(folder, app);
    }

    /// <summary>A gRPC client of the server's service, calling with an administrator's app token.</summary>
    public T Service<T>() where T : class
    {
        _channel ??= CreateChannel("jobs-admin", "Administrator");
        return _channel.CreateGrpcService<T>(ClientFactory);
    }

    /// <summary>A gRPC client of the server's service, calling with the app token of another identity that has the given role.</summary>
    public T Service<T>(string identityName, string role) where T : class
    {
        var channel = CreateChannel(identityName, role);
        _otherChannels.Add(channel);
        return channel.CreateGrpcService<T>(ClientFactory);
    }

    private GrpcChannel CreateChannel(string identityName, string role)
    {
        using var scope = App.Services.CreateScope();
        var identity = Database.GetTable<Identity>().InsertAsync(new Identity { Name = identityName }).GetAwaiter().GetResult();
        var token = scope.ServiceProvider.GetRequiredService<IJwtGenerator>().Generate(identity, [role], DateTime.UtcNow.AddDays(1));
        token.Identity = identity;
        scope.ServiceProvider.GetRequiredService<IAppTokenService>().Add(token);
        // As the module's cmdlets call: gRPC-Web over HTTP/1.1.
        return GrpcChannel.ForAddress(App.Urls.Single(), new GrpcChannelOptions
        {
            HttpHandler = new GrpcWebHandler(GrpcWebMode.GrpcWeb, new HttpClientHandler()) { HttpVersion = System.Net.HttpVersion.Version11 },
            Credentials = ChannelCredentials.Create(ChannelCredentials.Insecure, CallCredentials.FromInterceptor((_, metadata) =>
            {
                metadata.Add("Authorization", "Bearer " + token.Token);
                return Task.CompletedTask;
            })),
            UnsafeUseInsecureChannelCallCredentials = true
        });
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
        _channel?.Dispose();
        _otherChannels.ForEach(m => m.Dispose());
        await App.StopAsync();
        await App.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
