using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Configuration;

public class TemplateControllerTests
{
    /// <summary>
    /// api/v1/template: the repository is exported as a template package and downloaded by name, and
    /// reading the package then importing it writes its files back; an unknown package is not found.
    /// </summary>
    [Fact]
    public async Task ATemplateIsExportedReadAndImportedByAnAdministrator()
    {
        await using var server = await ApiServer.StartAsync(("hello.ps1", "'Hello'"));
        server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", server.GrantToken("admin", "Administrator"));

        var export = await server.Client.PostAsJsonAsync("/api/v1/template/export", new { name = "Starter", version = "1.0" });
        var name = Path.GetFileName(await export.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        var package = await server.Client.GetByteArrayAsync($"/api/v1/template/export/{name}");
        File.Delete(Path.Combine(server.Repository, "hello.ps1"));

        var read = await server.Client.PostAsync("/api/v1/template/read", new MultipartFormDataContent { { new ByteArrayContent(package), "file", name } });
        Assert.Contains("\"name\":\"Starter\"", await read.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        (await server.Client.PostAsJsonAsync("/api/v1/template/import", Array.Empty<object>())).EnsureSuccessStatusCode();
        Assert.Equal("'Hello'", File.ReadAllText(Path.Combine(server.Repository, "hello.ps1")));
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("/api/v1/template/export/Missing.1.0.zip")).StatusCode);
    }
}
