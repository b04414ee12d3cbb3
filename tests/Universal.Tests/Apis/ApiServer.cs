using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;

namespace Universal.Tests.Apis;

/// <summary>
/// The server started as the program starts, on a temporary data folder whose repository holds
/// the given files (e.g. .universal/endpoints.ps1, which the server reads at start).
/// </summary>
internal sealed class ApiServer : IAsyncDisposable
{
    private readonly string _folder;

    private ApiServer(string folder, string repository, WebApplication app)
    {
        _folder = folder;
        Repository = repository;
        App = app;
        Client = new HttpClient { BaseAddress = new Uri(app.Urls.Single()) };
    }

    public WebApplication App { get; }

    public HttpClient Client { get; }

    public string Repository { get; }

    public static async Task<ApiServer> StartAsync(params (string Path, string Content)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("psu-apis-").FullName;
        var repository = Path.Combine(folder, "Repository");
        foreach (var (path, content) in files)
        {
            var full = Path.Combine(repository, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }

        var app = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(folder, "psu.db")}",
            $"--Data:RepositoryPath={repository}"
        });
        await app.StartAsync();
        return new ApiServer(folder, repository, app);
    }

    /// <summary>An app token of a new identity in the given role, made as the grant call makes it.</summary>
    public string GrantToken(string identityName, string role)
    {
        using var scope = App.Services.CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Identity>().Insert(new Identity { Name = identityName });
        var token = scope.ServiceProvider.GetRequiredService<IJwtGenerator>().Generate(identity, [role], DateTime.UtcNow.AddDays(1));
        token.Identity = identity;
        scope.ServiceProvider.GetRequiredService<IAppTokenService>().Add(token);
        return token.Token;
    }

    /// <summary>A gRPC-Web channel to the admin services whose calls carry the app token, as the console sends them.</summary>
    public GrpcChannel Channel(string token) => GrpcChannel.ForAddress(App.Urls.Single(), new GrpcChannelOptions
    {
        HttpHandler = new GrpcWebHandler(GrpcWebMode.GrpcWeb, new HttpClientHandler()) { HttpVersion = System.Net.HttpVersion.Version11 },
        Credentials = ChannelCredentials.Create(ChannelCredentials.Insecure, CallCredentials.FromInterceptor((_, metadata) =>
        {
            metadata.Add("Authorization", "Bearer " + token);
            return Task.CompletedTask;
        })),
        UnsafeUseInsecureChannelCallCredentials = true
    });

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
