using Universal.Tests.Apis;
using Xunit;

namespace Universal.Tests.Terminals;

public class MiddlewareTests
{
    [Fact]
    public async Task HttpMiddlewareScriptAddsHeader()
    {
        await using var server = await ApiServer.StartAsync(
            (".universal/endpoints.ps1", "New-PSUEndpoint -Url '/hello' -Method GET -Endpoint { 'hi' }"),
            (".universal/middleware.ps1", """
                New-PSUMiddleware -Name 'Header' -Type Http -ScriptBlock {
                    param($Context, $Next, $HttpContext)
                    [Microsoft.AspNetCore.Http.HeaderDictionaryExtensions]::Append($HttpContext.Response.Headers, 'X-Middleware', 'ran')
                    & $Next
                }
                """));

        using var response = await server.Client.GetAsync("/hello");

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal("ran", response.Headers.GetValues("X-Middleware").Single());
        Assert.Equal("hi", await response.Content.ReadAsStringAsync());
    }
}
