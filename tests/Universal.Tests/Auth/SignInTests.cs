using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using Universal.Tests.Admin;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using Xunit;

namespace Universal.Tests.Auth;

/// <summary>
/// Sign-in, app tokens, permissions and the licence against the started server: the routes and
/// gRPC services as a browser, curl or the Universal module reach them.
/// </summary>
public class SignInTests
{
    private static readonly ClientFactory Clients = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));

    /// <summary>The default admin as "psu admin reset" makes it: a local account in the Database vault.</summary>
    private static void CreateDefaultAdmin(AdminServer server)
    {
        using var scope = server.App.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IIdentityService>().CreateIdentity(new Identity
        {
            Name = "admin",
            Roles = ["Administrator"],
            CredentialVault = "Database",
            Password = "admin"
        });
    }

    private static HttpClient Client(AdminServer server, CookieContainer cookies = null) =>
        new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies ?? new CookieContainer() })
        {
            BaseAddress = new Uri(server.App.Urls.Single())
        };

    private static Task<HttpResponseMessage> SignIn(HttpClient client, string password) =>
        client.PostAsync("/api/v1/signin/form", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "admin",
            ["password"] = password,
            ["returnUrl"] = "/admin"
        }));

    [Fact]
    public async Task TheFormSignsTheDefaultAdminInWithACookieAndRefusesAWrongPassword()
    {
        await using var server = await AdminServer.StartAsync();
        CreateDefaultAdmin(server);
        var cookies = new CookieContainer();
        using var client = Client(server, cookies);

        var refused = await SignIn(client, "wrong");
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
        Assert.StartsWith("/login", refused.Headers.Location.OriginalString);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/accessible")).StatusCode);

        var signedIn = await SignIn(client, "admin");
        Assert.Equal("/admin", signedIn.Headers.Location.OriginalString);
        var user = await client.GetStringAsync("/api/v1/accessible");
        Assert.Contains("\"username\":\"admin\"", user);
        Assert.Contains("Administrator", user);
    }

    [Fact]
    public async Task BasicSignInAcceptsTheLocalPasswordOnly()
    {
        await using var server = await AdminServer.StartAsync();
        CreateDefaultAdmin(server);
        using var client = Client(server);

        HttpRequestMessage Request(string password) => new(HttpMethod.Get, "/api/v1/accessible")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password))) }
        };

        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Request("admin"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Request("nope"))).StatusCode);
    }

    [Fact]
    public async Task AGrantedAppTokenIsAcceptedAsBearerUntilRevoked()
    {
        await using var server = await AdminServer.StartAsync();
        var tokens = server.Channel(await server.GrantTokenAsync("admin", "Administrator")).CreateGrpcService<IAppTokenClient>(Clients);
        var granted = await tokens.GrantAsync(new AppToken { Identity = new Identity { Name = "ci" }, Role = "Reader", Expiration = DateTime.UtcNow.AddDays(1) });
        using var client = Client(server);

        Task<HttpResponseMessage> Call(string token) => client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/v1/accessible")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        });

        Assert.Equal(HttpStatusCode.OK, (await Call(granted.Token)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(granted.Token[..^2] + "xx")).StatusCode);

        await tokens.RevokeAsync(new LongRequest(granted.Id));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(granted.Token)).StatusCode);
    }

    [Fact]
    public async Task ARoleWithoutThePermissionIsRefusedTheGrpcCall()
    {
        await using var server = await AdminServer.StartAsync();
        var admin = server.Channel(await server.GrantTokenAsync("admin", "Administrator")).CreateGrpcService<IIdentityClient>(Clients);
        var reader = server.Channel(await server.GrantTokenAsync("reader", "Reader")).CreateGrpcService<IIdentityClient>(Clients);

        var denied = await Assert.ThrowsAsync<RpcException>(async () => await reader.CreateAsync(new Identity { Name = "eve" }));
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);

        Assert.Equal("eve", (await admin.CreateAsync(new Identity { Name = "eve" })).Name);
        Assert.Contains(await admin.GetAllAsync(), m => m.Name == "eve");
    }

    [Fact]
    public async Task AMadeUpLicenceKeyIsStoredAsInvalidAndLicensesNothing()
    {
        await using var server = await AdminServer.StartAsync();
        var client = server.Channel(await server.GrantTokenAsync("admin", "Administrator")).CreateGrpcService<IPublicClient>(Clients);

        var license = (await client.SetLicense(new License { LicenseText = "abc.def.ghi" })).Value;

        Assert.StartsWith("Invalid", license.Status);
        Assert.Single(await client.GetLicenses());
        Assert.False(server.App.Services.GetRequiredService<ILicenseService>().IsLicensed());
    }
}
