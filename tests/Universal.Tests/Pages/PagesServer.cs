using System.Net;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Tests.Admin;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Pages;

/// <summary>
/// The classic console's pages as a browser gets them: the server with the default admin signed in
/// through the form (its cookie kept), each page fetched over HTTP and prerendered on the server.
/// </summary>
internal sealed class PagesServer : IAsyncDisposable
{
    public AdminServer Server { get; private set; }
    public HttpClient Client { get; private set; }

    public static async Task<PagesServer> StartAsync()
    {
        var pages = new PagesServer { Server = await AdminServer.StartAsync() };
        using (var scope = pages.Server.App.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IIdentityService>().CreateIdentity(new Identity
            {
                Name = "admin",
                Roles = ["Administrator"],
                CredentialVault = "Database",
                Password = "admin"
            });
        }

        pages.Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
        {
            BaseAddress = new Uri(pages.Server.App.Urls.Single())
        };
        var signIn = await pages.Client.PostAsync("/api/v1/signin/form", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "admin",
            ["password"] = "admin",
            ["returnUrl"] = "/admin"
        }));
        if (signIn.StatusCode != HttpStatusCode.Redirect || signIn.Headers.Location?.OriginalString != "/admin")
        {
            throw new InvalidOperationException("The admin was not signed in.");
        }
        return pages;
    }

    /// <summary>The page's HTML as the server prerenders it.</summary>
    public async Task<string> GetAsync(string path)
    {
        var response = await Client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await Server.DisposeAsync();
    }
}
