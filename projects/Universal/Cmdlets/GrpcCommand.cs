using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using UniversalAutomation;

namespace PowerShellUniversal
{
    /// <summary>
    /// Base for the cmdlets that call the server's code-first gRPC services. A service is reached
    /// remotely (ComputerName, or the Connect-PSUServer defaults) over gRPC-Web with a Bearer,
    /// Basic or Windows sign-in; inside a PSU job or terminal it is reached on the integrated
    /// loopback port with the job's security context.
    /// </summary>
    public class GrpcCommand : RemoteCommand
    {
        private static readonly ClientFactory _clientFactory = ClientFactory.Create(BinderConfiguration.Create(binder: new GrpcServiceBinder()));
        private static readonly ConcurrentDictionary<string, GrpcChannel> _channels = new ConcurrentDictionary<string, GrpcChannel>();

        [Parameter]
        public PSCredential Credential { get; set; }

        [Parameter]
        public SwitchParameter TrustCertificate { get; set; }

        [Parameter]
        public Hashtable Cookies { get; set; }

        /// <summary>
        /// True when no connection setting (parameter, Connect-PSUServer default or PSUURL) points
        /// at a server, so services of the process the cmdlet runs in may be used.
        /// </summary>
        protected bool ShouldUseInProcessServiceProvider()
        {
            return !HasRemoteConnection() && !Integrated && !(SessionState.PSVariable.GetValue("PSUURL") is string url && url.IsNotNullOrEmpty());
        }

        protected T GetService<T>() where T : class
        {
            if (!Integrated && HasRemoteConnection())
            {
                return CreateService<T>(GetRemoteChannel());
            }

            var port = SessionState.PSVariable.GetValue("PSUIntegratedPort") ?? GrpcServices.GetPSUExecutionContext(Host)?.IntegratedPort;
            if (port != null)
            {
                var securityContextId = SessionState.PSVariable.GetValue("PSUSecurityContextId")?.ToString();
                return CreateService<T>(GetChannel($"http://127.0.0.1:{port}", true, null, null, false, null, securityContextId));
            }

            if (GrpcServices.GetUniversalClient(Host, SessionState) is IClientServiceProvider provider)
            {
                return provider.GetService<T>();
            }

            throw new Exception("Specify a computer name or use the Connect-PSUServer command.");
        }

        private bool HasRemoteConnection()
        {
            return ComputerName.IsNotNullOrEmpty() || AppToken.IsNotNullOrEmpty() || Credential != null || UseDefaultCredentials
                || SessionValue<string>("DefaultComputerName").IsNotNullOrEmpty() || ConnectServerCommand.DefaultComputerName.IsNotNullOrEmpty();
        }

        private T SessionValue<T>(string name) => SessionState.PSVariable.GetValue(name) is T value ? value : default;

        private GrpcChannel GetRemoteChannel()
        {
            // Parameters win over the Runspace-scope defaults, which win over the Process-scope ones.
            var computerName = ComputerName ?? SessionValue<string>("DefaultComputerName") ?? ConnectServerCommand.DefaultComputerName ?? "http://localhost:5000";
            if (!computerName.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                computerName = "http://" + computerName + ":5000";
            }

            var appToken = AppToken ?? SessionValue<string>("DefaultAppToken") ?? ConnectServerCommand.DefaultAppToken;
            var credential = Credential ?? SessionValue<PSCredential>("DefaultCredential") ?? ConnectServerCommand.DefaultCredential;
            var useDefaultCredentials = UseDefaultCredentials || SessionValue<bool>("DefaultUseDefaultCredentials") || ConnectServerCommand.DefaultUseDefaultCredentials;

            return GetChannel(computerName, false, appToken, credential, useDefaultCredentials, Cookies, null);
        }

        private GrpcChannel GetChannel(string address, bool integrated, string appToken, PSCredential credential, bool useDefaultCredentials, Hashtable cookies, string securityContextId)
        {
            string authorization = null;
            if (credential != null)
            {
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.GetNetworkCredential().Password));
            }
            else if (appToken.IsNotNullOrEmpty())
            {
                authorization = "Bearer " + appToken;
            }
            else if (securityContextId.IsNotNullOrEmpty())
            {
                authorization = "PSU " + securityContextId;
            }

            var cookieText = new StringBuilder();
            foreach (DictionaryEntry cookie in (IEnumerable)cookies ?? Array.Empty<DictionaryEntry>())
            {
                cookieText.Append($"{cookie.Key}={cookie.Value};");
            }

            var key = string.Join("|", address, integrated, authorization, useDefaultCredentials, TrustCertificate.IsPresent, cookieText);
            return _channels.GetOrAdd(key, _ =>
            {
                var httpHandler = new HttpClientHandler { UseDefaultCredentials = useDefaultCredentials, UseCookies = cookieText.Length > 0, CookieContainer = new CookieContainer() };
                if (TrustCertificate)
                {
                    httpHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                }

                foreach (DictionaryEntry cookie in (IEnumerable)cookies ?? Array.Empty<DictionaryEntry>())
                {
                    httpHandler.CookieContainer.Add(new Uri(address), new Cookie(cookie.Key.ToString(), cookie.Value?.ToString()));
                }

                HttpMessageHandler handler = new HeaderHandler(authorization, integrated) { InnerHandler = httpHandler };
                if (!integrated)
                {
                    handler = new GrpcWebHandler(GrpcWebMode.GrpcWeb, handler) { HttpVersion = HttpVersion.Version11 };
                }

                return GrpcChannel.ForAddress(address, new GrpcChannelOptions
                {
                    HttpHandler = handler,
                    MaxReceiveMessageSize = null,
                    MaxSendMessageSize = null,
                    DisposeHttpClient = true
                });
            });
        }

        private static T CreateService<T>(GrpcChannel channel) where T : class => channel.CreateGrpcService<T>(_clientFactory);

        /// <summary>
        /// Adds the sign-in header to every call, and the integrated marker for loopback calls.
        /// </summary>
        private sealed class HeaderHandler : DelegatingHandler
        {
            private readonly string _authorization;
            private readonly bool _integrated;

            public HeaderHandler(string authorization, bool integrated)
            {
                _authorization = authorization;
                _integrated = integrated;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (_authorization != null)
                {
                    request.Headers.TryAddWithoutValidation("Authorization", _authorization);
                }

                if (_integrated)
                {
                    request.Headers.TryAddWithoutValidation("psu-integrated", "true");
                }

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
