/*
 * Carries a remote command's method, URL, body, caller identity, roles and parameters.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class RemoteCommandRequest
    {
        public string Method { get; set; }
        /// <summary>
        /// Starts empty rather than null, so entries can be added at once.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public string Body { get; set; }
        public string Identity { get; set; }
        public string Url { get; set; }
        public IEnumerable<string> Roles { get; set; }
    }
}
