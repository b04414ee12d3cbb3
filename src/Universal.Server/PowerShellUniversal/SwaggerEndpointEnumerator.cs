/*
 * Enumerates Swagger UI URL descriptors by calling EndpointDocService.Instance.GetUrls() each time
 * an enumerator is requested, rather than keeping a list of its own.
 */
using Swashbuckle.AspNetCore.SwaggerGen;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerUI;
using Microsoft.AspNetCore.Http;
namespace PowerShellUniversal
{
    public class SwaggerEndpointEnumerator : IEnumerable<UrlDescriptor>
    {
        public IEnumerator<UrlDescriptor> GetEnumerator()
        {
            return EndpointDocService.Instance.GetUrls().GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator delegates to the generic one, so both read the same
            // source.
            return GetEnumerator();
        }
    }
}
