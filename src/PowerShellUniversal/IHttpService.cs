using System.Net.Http;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Defines service functionality for working with HTTP
    /// </summary>
    public interface IHttpService
    {
        /// <summary>
        /// Gets a string from the given URL
        /// </summary>
        Task<string> GetStringAsync(string url);

        /// <summary>
        /// Gets a byte array from the given URL
        /// </summary>
        Task<byte[]> GetDataAsync(string url);

        /// <summary>
        /// Posts content to a URL and returns the result
        /// </summary>
        Task<string> PostAsync(string url, string content, string contentType);

        /// <summary>
        /// Gets an HTTP client that has yet to be configured
        /// </summary>
        HttpClient GetClient();

        /// <summary>
        /// Configures the default proxy for all requests
        /// </summary>
        void ConfigureDefaultProxy();

        /// <summary>
        /// Uploads a file to the specified URL
        /// </summary>
        Task UploadAsync(string url, string filePath);
    }
}
