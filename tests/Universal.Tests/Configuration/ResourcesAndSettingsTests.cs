using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using Xunit;

namespace Universal.Tests.Configuration;

public class ResourcesAndSettingsTests
{
    [Fact]
    public async Task ResourcesTranslationsTemplatesAndScriptSearch()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>
        {
            [".universal/scripts.ps1"] = "New-PSUScript -Name 'first.ps1' -Path 'first.ps1'\n",
            ["first.ps1"] = "$now = Get-Date\n",
            ["translations/de.ps1"] = "New-PSUTranslation -LanguageId 'de' -Strings @{ Hello = 'Hallo' }\n",
            ["Templates/Script/Hello.ps1"] = "'Hello'\n"
        }, "--Resources:Tags:0:Name=seeded");
        var services = server.App.Services;

        var seeded = Assert.Single(await services.GetRequiredService<IModelService<Tag>>().GetAll());
        Assert.True(seeded.ReadOnly);
        Assert.Equal("Hallo", Assert.Single(await services.GetRequiredService<IModelService<Translation>>().GetAll()).Strings["Hello"]);
        Assert.Equal("Hello", Assert.Single(services.GetRequiredService<PowerShellUniversal.Interfaces.ITemplateService>().GetTemplates(ResourceType.Script)).Name);

        var match = Assert.Single(await services.GetRequiredService<IScriptContentIndex>().SearchAsync(services.GetRequiredService<IDatabase>().Scripts.Get(), "get-date"));
        Assert.Equal(("first.ps1", 1, "$now = Get-Date"), (match.FullPath, match.LineNumber, match.Line));
    }

    [Fact]
    public async Task SettingsAreReadFromSettingsScript()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>
        {
            [".universal/settings.ps1"] = "Set-PSUSetting -LogLevel 'Warning' -GroomInterval 30 -DarkTheme\n"
        });

        var settings = Assert.Single(server.App.Services.GetRequiredService<IDatabase>().GetTable<Settings>().Get());
        Assert.Equal(("Warning", 30, true), (settings.LogLevel, settings.GroomInterval, settings.DarkTheme));
    }

    [Fact]
    public void ADailyGroomIntervalBecomesTheGroomJobsDailyCron()
    {
        // The groom job's cron is built from the GroomInterval setting in minutes.
        Assert.Equal("0 0 */1 * *", CronUtils.ToCron(1440));
    }
}
