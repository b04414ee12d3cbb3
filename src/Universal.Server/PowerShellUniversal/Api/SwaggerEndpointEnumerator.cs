/*
 * Gives Swagger UI its URL list from the static EndpointDocService instance, read again on each
 * enumeration, and yields an empty sequence when no instance exists.
 */
using Swashbuckle.AspNetCore.SwaggerUI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PowerShellUniversal.Api
{
    public class SwaggerEndpointEnumerator : IEnumerable<UrlDescriptor>
    {
        public IEnumerator<UrlDescriptor> GetEnumerator()
        {
            return EndpointDocService.Instance?.GetUrls().GetEnumerator() ?? Enumerable.Empty<UrlDescriptor>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
