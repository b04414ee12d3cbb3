using System.Net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Universal.Tests.Configuration;
using Xunit;

namespace Universal.Tests.Auth;

public class AuthenticationScriptTests
{
    /// <summary>
    /// A user who is no local identity is signed in by the form method's script in authentication.ps1,
    /// which answers with the module's New-PSUAuthenticationResult.
    /// </summary>
    [Fact]
    public async Task TheFormScriptSignsInWithNewPSUAuthenticationResult()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>
        {
            [".universal/authentication.ps1"] = "Set-PSUAuthenticationMethod -Type Form -ScriptBlock { param($Credential) if ($Credential.GetNetworkCredential().Password -eq 'letmein') { New-PSUAuthenticationResult -Success -UserName $Credential.UserName } else { New-PSUAuthenticationResult -ErrorMessage 'Bad username or password' } }\n"
        });
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(server.App.Urls.Single()) };

        Task<HttpResponseMessage> SignIn(string password) => client.PostAsync("/api/v1/signin/form", new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "carol", ["password"] = password, ["returnUrl"] = "/admin" }));

        Assert.StartsWith("/login", (await SignIn("wrong")).Headers.Location.OriginalString);
        Assert.Equal("/admin", (await SignIn("letmein")).Headers.Location.OriginalString);
        Assert.Contains("\"username\":\"carol\"", await client.GetStringAsync("/api/v1/accessible"));
    }

    /// <summary>
    /// The desktop edition (Mode Desktop) ignores the stored methods, so an OpenID Connect method in
    /// authentication.ps1 registers no OpenIdConnect scheme there; another edition registers it.
    /// </summary>
    [Fact]
    public async Task TheDesktopEditionRegistersNoStoredOpenIdConnectMethod()
    {
        var files = new Dictionary<string, string> { [".universal/authentication.ps1"] = "Set-PSUAuthenticationMethod -Type OpenIDConnect -Authority 'https://login.example' -ClientId 'psu' -CallbackPath '/auth/signin-oidc'\n" };
        await using (var server = await ConfigurationServer.StartAsync(files))
        {
            Assert.NotNull(await server.App.Services.GetRequiredService<IAuthenticationSchemeProvider>().GetSchemeAsync("OpenIdConnect"));
        }

        await using (var desktop = await ConfigurationServer.StartAsync(files, "--Data:Mode=Desktop"))
        {
            Assert.Null(await desktop.App.Services.GetRequiredService<IAuthenticationSchemeProvider>().GetSchemeAsync("OpenIdConnect"));
        }
    }
}
