using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

namespace Universal.Tests.Admin;

public class SettingsServiceTests
{
    [Fact]
    public async Task AnAppTokenReadsAndSavesTheSettingsAReaderIsRefusedTheWriteAndBrandingNeedsALicence()
    {
        await using var server = await AdminServer.StartAsync();
        var settings = new SettingsService.SettingsServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var general = await settings.GetSettingsAsync(new GetSettingsRequest { Section = "general" });
        Assert.False(general.Values.Single(value => value.Key == "DarkTheme").BooleanValue);

        var save = new SaveSettingsRequest
        {
            Settings = new SettingsDocument { Section = "general", Values = { new SettingValue { Key = "DarkTheme", BooleanValue = true } } },
            ExpectedRevision = general.Version.Revision,
            UpdateMask = new FieldMask { Paths = { "DarkTheme" } }
        };
        var reader = new SettingsService.SettingsServiceClient(server.Channel(await server.GrantTokenAsync("reader", "Reader")));
        var refused = await Assert.ThrowsAsync<RpcException>(() => reader.SaveSettingsAsync(save).ResponseAsync);
        Assert.Equal(StatusCode.PermissionDenied, refused.StatusCode);

        await settings.SaveSettingsAsync(save);
        general = await settings.GetSettingsAsync(new GetSettingsRequest { Section = "general" });
        Assert.True(general.Values.Single(value => value.Key == "DarkTheme").BooleanValue);

        var branding = await Assert.ThrowsAsync<RpcException>(() => settings.GetSettingsAsync(new GetSettingsRequest { Section = "branding" }).ResponseAsync);
        Assert.Equal("LicenseRequired", branding.Status.Detail);
    }
}
