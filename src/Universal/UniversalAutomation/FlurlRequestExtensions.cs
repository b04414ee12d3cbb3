/*
 * Extends Flurl URLs to pick how a request authenticates: default Windows credentials through a
 * shared client, a bearer token, or a fixed header when no token is given.
 */
using Flurl;
using Flurl.Http;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Web;
using System.Collections.Concurrent;
using System.Net.Http;

namespace UniversalAutomation
{
    public static class FlurlRequestExtensions
    {
        /// <summary>
        /// The handler sends the current user's default credentials, so requests through it carry
        /// no token.
        /// </summary>
        private static readonly FlurlClient _defaultCredentialsClient = new FlurlClient(new HttpClient(new HttpClientHandler() { UseDefaultCredentials = true }));

        public static IFlurlRequest MaybeWithOAuthBearerToken(this Url flurlUrl, string appToken, bool useDefaultCredentials)
        {
            if (useDefaultCredentials == true)
            {
                // A single HttpClient is shared by all calls with this option.
                var client = _defaultCredentialsClient;
                return flurlUrl.WithClient(client);
            }
            else
            {
                if (string.IsNullOrEmpty(appToken))
                {
                    // When no app token is given, the request carries the fixed header "UA" with
                    // the value "UA" in place of an Authorization header.
                    return flurlUrl.WithHeader("UA", "UA");
                }
                else
                {
                    // Adds an Authorization header of the form "Bearer <appToken>".
                    return flurlUrl.WithOAuthBearerToken(appToken);
                }
            }
        }
    }
}
