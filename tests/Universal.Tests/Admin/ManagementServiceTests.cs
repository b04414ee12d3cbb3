using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace Universal.Tests.Admin;

public class ManagementServiceTests
{
    [Fact]
    public async Task AnAppTokenListsCreatesChangesAndDeletesEnvironmentsWrittenToEnvironmentsPs1()
    {
        await using var server = await AdminServer.StartAsync();
        var management = new ManagementService.ManagementServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var page = await management.ListAsync(new ManagementQuery { Kind = ManagementKind.Environments, PageSize = 50 });
        Assert.Contains(page.Items, item => item.Resource.Name == "Integrated");

        var created = await management.SaveAsync(new SaveManagementRequest
        {
            Item = new ManagementItem
            {
                Kind = ManagementKind.Environments,
                Resource = new ResourceRef { Name = "Batch" },
                Description = "Nightly runs",
                Environment = new EnvironmentSettings { Type = "Custom", Path = "pwsh", MaxRunspaces = 5, SaturationThreshold = 80, SaturationDuration = 30 }
            }
        });
        var file = Path.Combine(server.Repository, ".universal", "environments.ps1");
        Assert.Contains("New-PSUEnvironment -Name 'Batch' -Path 'pwsh' -MaxRunspaces 5 -Description 'Nightly runs'", File.ReadAllText(file));

        var change = new SaveManagementRequest { Item = created.Clone(), ExpectedRevision = created.Resource.Revision, UpdateMask = new FieldMask { Paths = { "description" } } };
        change.Item.Description = "Hourly runs";
        var changed = await management.SaveAsync(change);
        Assert.Contains("-Description 'Hourly runs'", File.ReadAllText(file));

        await management.DeleteAsync(new ManagementReference { Kind = ManagementKind.Environments, Id = changed.Resource.Id, ExpectedRevision = changed.Resource.Revision });
        page = await management.ListAsync(new ManagementQuery { Kind = ManagementKind.Environments, PageSize = 50 });
        Assert.DoesNotContain(page.Items, item => item.Resource.Name == "Batch");
        Assert.DoesNotContain("'Batch'", File.ReadAllText(file));
    }
}
