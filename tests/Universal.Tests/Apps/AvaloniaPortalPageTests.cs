using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Tests.Admin;
using Xunit;
using PortalPage = PowerShellUniversal.PortalPage;

namespace Universal.Tests.Apps;

/// <summary>
/// An Avalonia portal page as the admin console runs it over PortalExperienceService: OpenPage
/// runs the page's script in a portal worker and answers its XAML and values; InvokePage sends a
/// typed input and a command and answers the values the command set. (The console that draws the
/// XAML is a desktop/browser program outside the tree.)
/// </summary>
public class AvaloniaPortalPageTests
{
    private const string Xaml = """
        <StackPanel xmlns="https://github.com/avaloniaui">
          <TextBox Text="{Binding Values[Name], Mode=TwoWay}" />
          <Button Content="Greet" Command="{Binding Commands[Greet]}" />
          <TextBlock Text="{Binding Values[Greeting]}" />
        </StackPanel>
        """;

    private const string Script = """
        function Initialize-PSUPage { $Variables['Greeting'] = "Ready: $(6 * 7)" }
        function Greet { $Variables['Greeting'] = "Hello, $($Variables['Name'])" }
        """;

    [Fact]
    public async Task AnAvaloniaPageOpensAndRunsItsCommands()
    {
        await using var server = await AdminServer.StartAsync();
        var folder = Directory.CreateDirectory(Path.Combine(server.Repository, ".universal", "portal", "pages")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "Greeter.axaml"), Xaml);
        await File.WriteAllTextAsync(Path.Combine(folder, "Greeter.ps1"), Script);
        using (var scope = server.App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IModelService<PortalPage>>().CreateAsync(
                new PortalPage { Name = "Greeter", Type = PortalContentType.Avalonia, XamlContent = Xaml, PowerShellContent = Script });
        }

        var portal = new PortalExperienceService.PortalExperienceServiceClient(server.Channel(await server.GrantTokenAsync("reader", "Reader")));
        var view = await portal.OpenPageAsync(new OpenPortalPageRequest { Name = "Greeter" });
        var page = Assert.Single(view.Instances);
        Assert.Equal("Avalonia", view.Renderer);
        Assert.Contains("Commands[Greet]", page.Xaml);
        Assert.Equal("Ready: 42", page.Values.Fields["Greeting"].StringValue);

        var changes = new Struct();
        changes.Fields["Name"] = Value.ForString("Ada");
        var greeted = await portal.InvokePageAsync(new InvokePortalPageRequest { SessionId = view.SessionId, InstanceId = page.Id, Sequence = 1, Changes = changes, Command = "Greet" });
        Assert.Equal("Hello, Ada", greeted.Values.Fields["Greeting"].StringValue);

        // A stale sequence is refused and ends the session; the console opens the page again.
        var stale = await Assert.ThrowsAsync<RpcException>(() => portal.InvokePageAsync(new InvokePortalPageRequest { SessionId = view.SessionId, InstanceId = page.Id, Sequence = 1, Command = "Greet" }).ResponseAsync);
        Assert.Equal(StatusCode.FailedPrecondition, stale.StatusCode);
        var closed = await Assert.ThrowsAsync<RpcException>(() => portal.InvokePageAsync(new InvokePortalPageRequest { SessionId = view.SessionId, InstanceId = page.Id, Sequence = 3, Command = "Greet" }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, closed.StatusCode);
    }
}
