using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal;

/// <summary>
/// The server's outgoing HTTP calls (sign-in providers' back channel, downloads), through clients
/// from the HTTP client factory.
/// </summary>
[Service(typeof(IHttpService), ServiceLifetime.Singleton)]
public class HttpService : IHttpService
{
    private readonly IHttpClientFactory _httpClientFactory;

    public HttpService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public HttpClient GetClient() => _httpClientFactory.CreateClient(nameof(HttpService));

    public Task<string> GetStringAsync(string url) => GetClient().GetStringAsync(url);

    public Task<byte[]> GetDataAsync(string url) => GetClient().GetByteArrayAsync(url);

    public async Task<string> PostAsync(string url, string content, string contentType)
    {
        using var response = await GetClient().PostAsync(url, new StringContent(content ?? string.Empty, Encoding.UTF8, contentType));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task UploadAsync(string url, string filePath)
    {
        await using var file = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent { { new StreamContent(file), "file", Path.GetFileName(filePath) } };
        using var response = await GetClient().PostAsync(url, content);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends every client's calls through the proxy named by HTTPS_PROXY (or HTTP_PROXY), local
    /// addresses excepted.
    /// </summary>
    public void ConfigureDefaultProxy()
    {
        var proxy = Environment.GetEnvironmentVariable("HTTPS_PROXY") ?? Environment.GetEnvironmentVariable("HTTP_PROXY");
        if (!string.IsNullOrEmpty(proxy))
        {
            HttpClient.DefaultProxy = new WebProxy(proxy) { BypassProxyOnLocal = true };
        }
    }
}
