using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Apis;

public class CSharpEndpointTests
{
    [Fact]
    public async Task AnEndpointWhoseFileIsCSharpRunsCompiledWhileTheExperimentalFeatureIsOn()
    {
        await using var server = await ApiServer.StartAsync(
            (".universal/endpoints.ps1", "New-PSUEndpoint -Url '/cs' -Method 'GET' -Path 'cs.cs'"),
            ("cs.cs", "return new ApiResponse { StatusCode = 200, ContentType = \"text/plain\", Body = \"C# answered \" + request.Method };"));
        var database = server.App.Services.GetRequiredService<IDatabase>();
        var api = server.App.Services.GetRequiredService<IApiService>();
        var endpoint = database.GetTable<Endpoint>().ToArray().Single(m => m.Url == "/cs");

        // Off by default: the file is not compiled.
        Assert.NotEqual("C# answered GET", await (await server.Client.GetAsync("/cs")).Content.ReadAsStringAsync());

        var settings = database.GetTable<Settings>().FirstOrDefault();
        if (settings == null)
            await database.GetTable<Settings>().InsertAsync(new Settings { ExperimentalFeatures = ExperimentalFeatures.CSharpLang });
        else
            await database.GetTable<Settings>().UpdateAsync(settings.Id, m => m.ExperimentalFeatures = ExperimentalFeatures.CSharpLang);
        await api.AddEndpointAsync(endpoint);

        Assert.Equal("C# answered GET", await server.Client.GetStringAsync("/cs"));
    }
}
