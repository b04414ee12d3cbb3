/*
 * Attribute pairing an HTTP method with a route; the constructor sets both, and each stays
 * writable afterwards.
 */
using System;

namespace PowerShellUniversal
{
    public class HttpServiceMethod : Attribute
    {
        public HttpServiceMethod(string method, string route)
        {
            Method = method;
            Route = route;
        }

        public string Method { get; set; }
        public string Route { get;set; }
    }
}
