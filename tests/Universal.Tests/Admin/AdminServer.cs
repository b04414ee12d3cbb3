using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;

namespace Universal.Tests.Admin;

/// <summary>
/// The real server on a temporary data folder, with app tokens for the built-in roles and gRPC
/// channels to its admin services that carry them.
/// </summary>
internal sealed class AdminServer : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("psu-admin-").FullName;
    public WebApplication App { get; private set; }
    public string Repository => Path.Combine(Folder, "Repository");

    public static async Task<AdminServer> StartAsync(params string[] settings)
    {
        var server = new AdminServer();
        server.App = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={Path.Combine(server.Folder, "psu.db")}",
            $"--Data:RepositoryPath={server.Repository}",
            $"--SystemLogPath={Path.Combine(server.Folder, "Logs", "systemLog.txt")}"
        }.Concat(settings).ToArray());
        await server.App.StartAsync();
        return server;
    }

    /// <summary>An app token of a new identity in the given role, made as the grant call makes it.</summary>
    public async Task<string> GrantTokenAsync(string identityName, string role)
    {
        using var scope = App.Services.CreateScope();
        var identities = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<Identity>();
        var identity = identities.Get().FirstOrDefault(item => item.Name == identityName)
            ?? await identities.InsertAsync(new Identity { Name = identityName });
        var token = scope.ServiceProvider.GetRequiredService<IJwtGenerator>().Generate(identity, [role], DateTime.UtcNow.AddDays(1));
        token.Identity = identity;
        scope.ServiceProvider.GetRequiredService<IAppTokenService>().Add(token);
        return token.Token;
    }

    /// <summary>
    /// A channel to the server whose calls carry the app token as a bearer token. The server's
    /// cleartext address speaks HTTP/1.1 only (Kestrel offers HTTP/2 there only through TLS), so
    /// calls go as gRPC-Web, as the admin console and the Universal module send them.
    /// </summary>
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
        // A job still running when the host's shutdown timeout ends makes Hangfire's StopAsync throw.
        try { await App.StopAsync(); } catch (OperationCanceledException) { }
        await App.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
