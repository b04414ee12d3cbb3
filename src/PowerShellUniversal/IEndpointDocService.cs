using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides the documentation for registered endpoints
    /// </summary>
    public interface IEndpointDocService
    {
        /// <summary>
        /// Registers an endpoint document
        /// </summary>
        void RegisterDocument(EndpointDocumentation document);

        /// <summary>
        /// Removes a registered endpoint document
        /// </summary>
        void UnregisterDocument(EndpointDocumentation document);

        /// <summary>
        /// Handles a documentation request
        /// </summary>
        Task<bool> Handle(HttpContext context);

        /// <summary>
        /// Caches the endpoint documentation
        /// </summary>
        void CacheDocs();

        /// <summary>
        /// Checks whether the URL belongs to a secured document
        /// </summary>
        Task<bool> IsSecureDocumentUrlAsync(string url);

        /// <summary>
        /// Gets the URLs of the documentation
        /// </summary>
        IEnumerable<string> GetDocumentationUrls();
    }
}
