using System.Net;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Server.Pages.FirstRunWizard;
using Universal.Tests.Admin;
using Xunit;

namespace Universal.Tests.Pages;

/// <summary>
/// The first-run wizard on a new data folder: the account, configuration and security steps, then
/// Finish leaves the server with its administrator and security settings; the wizard then no longer runs.
/// </summary>
public class FirstRunWizardTests
{
    [Fact]
    public async Task TheWizardCreatesTheAdministratorAndAppliesTheSecurityLevel()
    {
        await using var server = await AdminServer.StartAsync();
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(server.App.Urls.Single()) };
        Assert.Contains("The local administrator account you sign in with.", WebUtility.HtmlDecode(await http.GetStringAsync("/first-run")));

        await using (var context = new BunitContext())
        {
            context.Services.AddFallbackServiceProvider(server.App.Services);
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            // AntDesign measures its drop-downs in the browser; here every element measures empty.
            context.JSInterop.Setup<AntDesign.JsInterop.DomRect>(_ => true, true).SetResult(new AntDesign.JsInterop.DomRect());
            context.JSInterop.Setup<AntDesign.JsInterop.HtmlElement>(_ => true, true).SetResult(new AntDesign.JsInterop.HtmlElement());
            var wizard = context.Render<FirstRun>();
            var inputs = wizard.FindAll("input");
            Change(inputs[0], "owner");
            Change(inputs[1], "s3cret!");
            Button(wizard, "Next").Click(new MouseEventArgs());
            wizard.WaitForAssertion(() => Assert.NotEmpty(wizard.FindAll("input[type=radio]")));
            Button(wizard, "Next").Click(new MouseEventArgs());
            Button(wizard, "Finish").Click(new MouseEventArgs());
            wizard.WaitForAssertion(() => Assert.Contains("The server is configured.", wizard.Markup), TimeSpan.FromSeconds(20));
        }

        using (var scope = server.App.Services.CreateScope())
        {
            var settings = (await scope.ServiceProvider.GetRequiredService<IModelService<Settings>>().GetAll()).First();
            Assert.Equal(ApiSecurityModel.Medium, settings.ApiSecurityModel);
            Assert.True(settings.EnhancedAppTokenSecurity);
        }

        var signIn = await http.PostAsync("/api/v1/signin/form", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "owner",
            ["password"] = "s3cret!",
            ["returnUrl"] = "/admin"
        }));
        Assert.Equal("/admin", signIn.Headers.Location?.OriginalString);
        Assert.Contains("The server is configured.", WebUtility.HtmlDecode(await http.GetStringAsync("/first-run")));
    }

    /// <summary>Types the value into an AntDesign input: its input event, then its change event.</summary>
    private static void Change(IElement input, string value)
    {
        input.Input(new ChangeEventArgs { Value = value });
        input.Change(new ChangeEventArgs { Value = value });
    }

    private static IElement Button(IRenderedComponent<FirstRun> wizard, string text) =>
        wizard.FindAll("button").First(button => button.TextContent.Trim() == text);
}
