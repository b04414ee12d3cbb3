/*
 * Carries a test call's outcome: status code, response body and response headers.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class EndpointTestResponse
    {
        public string Body { get; set; }

        public int StatusCode { get; set; }

        public Dictionary<string, string> Headers { get; set; }
    }
}
