/*
 * Connects to a server over HTTP and records the connection as defaults for later use. The URL is
 * normalized first. An HTTP client is then chosen by authentication mode, and the bearer token
 * comes either from -AppToken or from a single fetch to a loopback handoff endpoint. A GET to
 * api/v1/accessible checks the connection. Only after it succeeds are the URL, token, credential
 * and default-credential flag stored, either in static properties shared by the process or in
 * read-only variables of the current session. The server's JSON reply is written to the pipeline
 * as a UserInfo.
 */
using System;
using System.Globalization;
using System.Management.Automation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Nito.AsyncEx;
using Newtonsoft.Json;
using PowerShellUniversal;
using System.Diagnostics;

namespace UniversalAutomation
{
    [Alias("Connect-UAServer")]
    [Cmdlet(VerbsCommunications.Connect, "PSUServer")]
    public class ConnectServerCommand : PSCmdlet
    {
        /// <summary>
        /// Connection defaults that Connect writes when Scope is Process. Being static, they are
        /// shared by every runspace in the process, and each later successful Process-scope connect
        /// replaces them.
        /// </summary>
        internal static string DefaultComputerName { get; set; }
        internal static string DefaultAppToken { get; set; }
        internal static PSCredential DefaultCredential { get; set; }
        internal static bool DefaultUseDefaultCredentials { get; set; }

        [Parameter()]
        [Alias("Url")]
        public string ComputerName { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "AppToken")]
        public string AppToken { get; set; }

        /// <summary>
        /// In this set ResolveAppToken fetches the token from this URI and sends the nonce below as
        /// a request header.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "AppTokenHandoff", DontShow = true)]
        public string AppTokenHandoffUri { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "AppTokenHandoff", DontShow = true)]
        public string AppTokenHandoffNonce { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "UseDefaultCredentials")]
        public SwitchParameter UseDefaultCredentials { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Credential")]
        public PSCredential Credential { get; set; }

        /// <summary>
        /// Process writes the static defaults above; Runspace writes session variables of the same
        /// names instead.
        /// </summary>
        [Parameter()]
        [ValidateSet("Process", "Runspace")]
        public string Scope { get; set; } = "Process";

        /// <summary>
        /// Optional hook for building the HttpClient. It is used only when -UseDefaultCredentials
        /// is not set, because that case builds a client with a default-credential handler.
        /// </summary>
        public static Func<HttpClient> HttpClientFactory { get; set; }

        protected override void BeginProcessing()
        {
            if (ComputerName == null)
            {
                ComputerName = "http://localhost:5000";
            }
            if (!ComputerName.StartsWith("http", true, CultureInfo.CurrentCulture))
            {
                ComputerName = $"http://{ComputerName}";
            }

            var user = Connect();
            WriteObject(user);
        }

        UserInfo Connect()
        {
            HttpClient client;
            if (UseDefaultCredentials)
            {
                var httpClientHandler = new HttpClientHandler()
                {
                    UseDefaultCredentials = true
                };
                client = new HttpClient(httpClientHandler);
            }
            else if (HttpClientFactory != null)
            {
                client = HttpClientFactory();
            }
            else
            {
                client = new HttpClient();
            }


            // The token may require its own handoff request, which is made before the server
            // itself is contacted.
            var appToken = ResolveAppToken();

            if (!string.IsNullOrEmpty(appToken))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", appToken);
            }

            if (Credential != null)
            {
                // Basic authentication sends user:password as UTF-8 and Base64-encoded. Because
                // this assignment comes after the bearer one, it replaces that header if both were
                // set.
                var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Credential.UserName + ":" + Credential.GetNetworkCredential().Password));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64);
            }

            var builder = new UriBuilder(ComputerName);
            builder.Path = string.Join("/", "api", "v1", "accessible");

            // AsyncContext.Run blocks on the async call inside a single-threaded context.
            // EnsureSuccessStatusCode throws on a non-2xx reply before any default is stored, so a
            // failed connect leaves the earlier defaults in place.
            var result = AsyncContext.Run(() => client.GetAsync(builder.Uri));
            result.EnsureSuccessStatusCode();

            // Store in a global variable
            if (Scope.EqualsIgnoreCase("Process"))
            {
                ConnectServerCommand.DefaultAppToken = appToken;
                ConnectServerCommand.DefaultComputerName = ComputerName;
                ConnectServerCommand.DefaultUseDefaultCredentials = UseDefaultCredentials;
                ConnectServerCommand.DefaultCredential = Credential;
            }
            else
            {
                // Variables are created ReadOnly, so they describe the current connection rather
                // than being meant for edits; those of an earlier connection are removed first.
                InvokeCommand.InvokeScript(false, ScriptBlock.Create("Remove-Variable -Name DefaultAppToken, DefaultComputerName, DefaultCredential, DefaultUseDefaultCredentials -Force -ErrorAction SilentlyContinue"), null);
                // The removal above needs -Force because read-only variables cannot otherwise be
                // removed. SilentlyContinue keeps a first connect, when none exist yet, from
                // reporting errors.
                SessionState.PSVariable.Set(new PSVariable("DefaultComputerName", ComputerName, ScopedItemOptions.ReadOnly));
                SessionState.PSVariable.Set(new PSVariable("DefaultAppToken", appToken, ScopedItemOptions.ReadOnly));
                // Stored as a plain bool rather than as a SwitchParameter.
                SessionState.PSVariable.Set(new PSVariable("DefaultUseDefaultCredentials", UseDefaultCredentials.IsPresent, ScopedItemOptions.ReadOnly));
                SessionState.PSVariable.Set(new PSVariable("DefaultCredential", Credential, ScopedItemOptions.ReadOnly));
            }

            // Return the user info object to PowerShell
            return JsonConvert.DeserializeObject<UserInfo>(AsyncContext.Run(() => result.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// Returns -AppToken when it is given, null when no handoff URI is set, and otherwise
        /// fetches the token. The handoff needs a non-blank nonce and an absolute http URI on a
        /// loopback address; any other input throws ArgumentException before a request is made.
        /// </summary>
        string ResolveAppToken()
        {
            if (!string.IsNullOrEmpty(AppToken))
            {
                return AppToken;
            }

            if (string.IsNullOrEmpty(AppTokenHandoffUri))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(AppTokenHandoffNonce))
            {
                throw new ArgumentException("An app token handoff nonce is required.", nameof(AppTokenHandoffNonce));
            }

            if (!Uri.TryCreate(AppTokenHandoffUri, UriKind.Absolute, out var handoffUri))
            {
                throw new ArgumentException("The app token handoff URI must be an absolute URI.", nameof(AppTokenHandoffUri));
            }

            if (!handoffUri.IsLoopback || !handoffUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The app token handoff URI must use HTTP over a loopback address.", nameof(AppTokenHandoffUri));
            }

            // This is a separate client with a 10-second timeout, and it carries none of the main
            // client's authorization.
            using var handoffClient = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            using var request = new HttpRequestMessage(HttpMethod.Get, handoffUri);
            request.Headers.Add("X-PSU-AppToken-Handoff-Nonce", AppTokenHandoffNonce);

            using var response = AsyncContext.Run(() => handoffClient.SendAsync(request));
            // A non-2xx reply throws here, and a blank body throws InvalidOperationException
            // below.
            response.EnsureSuccessStatusCode();

            var token = AsyncContext.Run(() => response.Content.ReadAsStringAsync());
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("The app token handoff endpoint returned an empty token.");
            }

            // The trimmed token is written back to AppToken, so a body of abc followed by a
            // newline yields abc.
            AppToken = token.Trim();
            return AppToken;
        }
    }
}
