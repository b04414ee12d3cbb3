using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal
{
    /// <summary>
    /// The server's version (the conflicting-module health check compares the Universal module
    /// against it; sign-in and console pages show it). The tree names no update feed, so
    /// CheckForUpdates finds no update and GetUpdate stays null.
    /// </summary>
    [Service(typeof(IUpdateCheckService), ServiceLifetime.Singleton)]
    public class UpdateCheckService : IUpdateCheckService
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public UpdateCheckService(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        private static Assembly ServerAssembly => typeof(UpdateCheckService).Assembly;

        public Task CheckForUpdates() => Task.CompletedTask;

        /// <summary>Major.minor.build of the server, e.g. "1.0.0", as module manifests write it.</summary>
        public string GetCurrentVersion() => ServerAssembly.GetName().Version?.ToString(3);

        public string GetAssetVersion() => GetCurrentVersion();

        public Update GetUpdate() => null;

        /// <summary>The informational version, e.g. "1.0.0+commit".</summary>
        public string GetCurrentBuildVersion() =>
            ServerAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? GetCurrentVersion();

        public async Task<string> GetReleaseNotesHtmlAsync(string version, string releaseNotesUrl = null)
        {
            if (string.IsNullOrEmpty(releaseNotesUrl))
            {
                return string.Empty;
            }
            return await _httpClientFactory.CreateClient().GetStringAsync(releaseNotesUrl);
        }
    }
}
