/*
 * Registers an OpenID Connect sign-in scheme at runtime from a stored authentication method
 * record. Configure reads the first OpenIDConnect record and caches whether it is enabled. If it
 * is enabled, it resolves the client secret and an optional client certificate, builds the handler
 * options with their event callbacks, and completes them with the framework post-configure step.
 * It then swaps those options into the options cache and adds the scheme. When a certificate is
 * configured, the code-received event swaps the client secret for a PS256-signed JWT client
 * assertion built by CreateClientAssertion.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Services;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Threading.Tasks;
using UniversalAutomation;

namespace PowerShellUniversal
{
    public class OpenIdConnectAuthenticationMethod : IAuthenticationMethod
    {
        public string SchemeName => "OpenIdConnect";

        public bool DynamicConfiguration => true;

        /// <summary>
        /// Nothing is registered here; the scheme and its options are produced in Configure from
        /// the database record instead.
        /// </summary>
        public void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration)
        {
        }

        public void AddServices(IServiceCollection services)
        {
            // Registered so Configure can run the framework's post-configure step itself on
            // options it builds outside the options pipeline.
            services.AddSingleton<OpenIdConnectPostConfigureOptions>();
        }

        public void Configure(IServiceProvider serviceProvider, IAuthenticationSchemeProvider authenticationSchemeProvider)
        {
            // Services are resolved through a child scope that is disposed when Configure returns;
            // the event lambdas below use per-request services instead.
            using (var scope = serviceProvider.CreateScope())
            {
                var cacheOptions = scope.ServiceProvider.GetRequiredService<IOptionsMonitorCache<OpenIdConnectOptions>>();
                var postConfigureOptions = scope.ServiceProvider.GetRequiredService<OpenIdConnectPostConfigureOptions>();
                var httpService = scope.ServiceProvider.GetRequiredService<IHttpService>();
                var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
                var authMethodCache = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.Services.IAuthMethodCache>();
                var secretManagerService = scope.ServiceProvider.GetRequiredService<UniversalAutomation.ISecretManagerService>();

                // Only the first matching record is used. When there is none, a disabled
                // placeholder stands in so the state below is still cached as off.
                var method = database.Get<AuthenticationMethod>().FirstOrDefault(m => m.Type == AuthenticationMethodType.OpenIDConnect);

                if (method == null)
                {
                    method = new AuthenticationMethod()
                    {
                        Disabled = true
                    };
                }

                var openIdConnect = method;

                // The state is cached before the disabled check, so a missing or disabled method
                // is still recorded as not enabled.
                authMethodCache.CacheAuthMethodState(SchemeName, !openIdConnect.Disabled);

                if (openIdConnect.Disabled)
                {
                    // An early return leaves any options and scheme added by an earlier run in
                    // place, because the removal below is skipped.
                    return;
                }

                // The stored value may be a literal secret or a variable name. If a Variable with
                // that name and the Secret flag exists, its vault value is used; otherwise the
                // stored text is sent as is.
                var secret = openIdConnect.ClientSecret;

                if (secret != null)
                {
                    var varSecret = database.GetTable<Variable>().FirstOrDefault(m => m.Name == openIdConnect.ClientSecret && m.Secret);

                    if (varSecret != null)
                    {
                        secret = secretManagerService.GetSecret<string>(varSecret.Vault, openIdConnect.ClientSecret);
                    }
                }

                // The certificate is loaded here, so a missing file or unsuitable key throws from
                // Configure rather than at login. The event closure below captures the
                // certificate.
                var clientCertificate = LoadClientCertificate(openIdConnect, database, secretManagerService);
                // A null ResponseType falls back to "code". Pushed authorization requests are
                // turned off regardless of what the provider advertises.
                var options = new OpenIdConnectOptions()
                {
                    Authority = openIdConnect.Authority,
                    ClientId = openIdConnect.ClientId,
                    CallbackPath = openIdConnect.CallbackPath,
                    ClientSecret = secret,
                    ResponseType = openIdConnect.ResponseType ?? "code",
                    Resource = openIdConnect.Resource,
                    UseTokenLifetime = openIdConnect.UseTokenLifetime,
                    SaveTokens = openIdConnect.SaveTokens,
                    GetClaimsFromUserInfoEndpoint = openIdConnect.GetClaimsFromUserInfoEndpoint,
                    PushedAuthorizationBehavior = PushedAuthorizationBehavior.Disable,
                    Events = new OpenIdConnectEvents()
                    {
                        OnAuthorizationCodeReceived = async ctx =>
                        {
                            // With a certificate, the client authenticates with a signed JWT
                            // (private_key_jwt) instead of a shared secret.
                            if (clientCertificate != null)
                            {
                                var tokenEndpoint = ctx.TokenEndpointRequest.TokenEndpoint;

                                // If the request has no endpoint yet, the discovery document
                                // supplies one. It is written back so the request is sent to the
                                // same URL used as the assertion audience.
                                if (string.IsNullOrWhiteSpace(tokenEndpoint))
                                {
                                    var configuration = await ctx.Options.ConfigurationManager.GetConfigurationAsync(ctx.HttpContext.RequestAborted);
                                    tokenEndpoint = configuration.TokenEndpoint;
                                    ctx.TokenEndpointRequest.TokenEndpoint = tokenEndpoint;
                                }

                                if (string.IsNullOrWhiteSpace(tokenEndpoint))
                                {
                                    throw new InvalidOperationException("The OpenID Connect token endpoint is required for certificate authentication.");
                                }

                                // The secret is cleared so the token request carries only the
                                // assertion as client credentials.
                                ctx.TokenEndpointRequest.ClientSecret = null;
                                ctx.TokenEndpointRequest.SetParameter("client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
                                ctx.TokenEndpointRequest.SetParameter(
                                    "client_assertion",
                                    CreateClientAssertion(ctx.Options.ClientId!, tokenEndpoint, clientCertificate));
                            }

                            // The custom return URL is copied into the ".redirect" property, the
                            // key AuthenticationProperties uses for RedirectUri, so the handler
                            // returns the user there after sign-in.
                            if (ctx.Properties?.Items.ContainsKey("PSUReturnUrl") == true)
                            {
                                ctx.Properties.Items[".redirect"] = ctx.Properties.Items["PSUReturnUrl"];
                            }
                        },
                        OnUserInformationReceived = async ctx =>
                        {
                            // The raw user-info JSON is passed as text to the claims evaluator,
                            // whose result replaces the principal built by the handler.
                            ctx.Principal = await ctx.HttpContext.RequestServices.GetRequiredService<IClaimsEvaluator>()
                                .EvaluateAsync(ctx.Principal, ctx.HttpContext, false, ctx.User.RootElement.ToString());
                        },
                        OnRedirectToIdentityProvider = (context) =>
                        {
                            // RequireMfa is read from the captured record on each redirect; when
                            // it is set, the authorize request gets acr_values=mfa.
                            if (openIdConnect.RequireMfa)
                            {
                                context.ProtocolMessage.SetParameter("acr_values", "mfa");
                            }

                            return Task.FromResult(0);
                        },
                        OnRedirectToIdentityProviderForSignOut = (context) =>
                        {
                            // A configured LogoutUrl replaces the provider's end-session address
                            // for sign-out redirects.
                            if (openIdConnect.LogoutUrl != null)
                            {
                                context.ProtocolMessage.IssuerAddress = openIdConnect.LogoutUrl;
                            }

                            return Task.CompletedTask;
                        },
                        OnRemoteFailure = (context) =>
                        {
                            // The failure message, possibly null, is cached for 30 minutes under a
                            // fresh GUID. Only that id travels in the redirect URL.
                            var errorId = Guid.NewGuid();
                            var cache = context.HttpContext.RequestServices.GetRequiredService<IMemoryCache>();
                            cache.Set(errorId.ToString(), context.Failure?.Message, TimeSpan.FromMinutes(30));

                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<OpenIdConnectAuthenticationMethod>>();
                            logger.LogError(context.Failure, "OpenID Connect authentication failed.");

                            context.Response.Redirect($"/failed-login?error_id={errorId}");
                            // HandleResponse marks the response as written, so the handler does
                            // not go on to its default failure handling after the redirect.
                            context.HandleResponse();

                            return Task.CompletedTask;
                        }
                    },
                    Backchannel = httpService.GetClient()
                };

                // Scopes is space-separated, so "openid email offline_access" adds three entries
                // to options.Scope alongside the default openid and profile.
                var scopes = openIdConnect.Scopes;

                if (scopes != null)
                {
                    foreach (var scopeName in scopes.Split(' '))
                    {
                        options.Scope.Add(scopeName);
                    }
                }

                // The value is parsed case-insensitively, so "none" gives SameSiteMode.None. An
                // empty or unparseable value keeps the framework default.
                var sameSite = openIdConnect.CorrelationCookieSameSite;
                if (!string.IsNullOrEmpty(sameSite) &&
                    Enum.TryParse<Microsoft.AspNetCore.Http.SameSiteMode>(sameSite, ignoreCase: true, out var sameSiteMode))
                {
                    options.CorrelationCookie.SameSite = sameSiteMode;
                }

                // The custom delegate runs after every built-in setting, so it can override them.
                // It still runs before post-configure fills in the remaining defaults.
                if (openIdConnect.Configure != null)
                {
                    openIdConnect.Configure.Invoke(options);
                }

                // Post-configure derives runtime pieces such as the ConfigurationManager from
                // Authority. The certificate event above depends on that ConfigurationManager.
                postConfigureOptions.PostConfigure(SchemeName, options);

                // The entry is removed first because TryAdd will not overwrite. Without the
                // removal, a rerun of Configure would keep the stale options.
                cacheOptions.TryRemove(SchemeName);
                cacheOptions.TryAdd(SchemeName, options);

                // TryAddScheme skips a name that already exists, so repeated runs keep one scheme
                // while its options change through the cache.
                authenticationSchemeProvider.TryAddScheme(new AuthenticationScheme(SchemeName, "OpenID Connect", typeof(OpenIdConnectHandler)));
            }
        }

        /// <summary>
        /// Returns null when no path is set and throws FileNotFoundException when the path does not
        /// exist. The password uses the same secret-variable lookup as the client secret.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2? LoadClientCertificate(
            AuthenticationMethod openIdConnect,
            IDatabase database,
            UniversalAutomation.ISecretManagerService secretManagerService)
        {
            if (string.IsNullOrWhiteSpace(openIdConnect.ClientCertificate))
            {
                return null;
            }

            if (!System.IO.File.Exists(openIdConnect.ClientCertificate))
            {
                throw new System.IO.FileNotFoundException("The OpenID Connect client certificate was not found.", openIdConnect.ClientCertificate);
            }

            var password = openIdConnect.ClientCertificatePassword;

            if (!string.IsNullOrWhiteSpace(password))
            {
                var varSecret = database.GetTable<Variable>().FirstOrDefault(m => m.Name == password && m.Secret);

                if (varSecret != null)
                {
                    password = secretManagerService.GetSecret<string>(varSecret.Vault, password);
                }
            }

            // An empty or null password uses the constructor overload that takes no password.
            var certificate = string.IsNullOrEmpty(password) ?
                new System.Security.Cryptography.X509Certificates.X509Certificate2(openIdConnect.ClientCertificate) :
                new System.Security.Cryptography.X509Certificates.X509Certificate2(openIdConnect.ClientCertificate, password);

            // If validation fails, the certificate is disposed before the exception is rethrown,
            // so its key handle is released rather than returned to nobody.
            try
            {
                ValidateClientCertificate(certificate);
            }
            catch
            {
                certificate.Dispose();
                throw;
            }

            return certificate;
        }

        internal static void ValidateClientCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // GetRSAPrivateKey returns null when the certificate has no private key or its key is
            // not RSA. The returned key object is used only for this check and disposed at once.
            using var rsa = certificate.GetRSAPrivateKey();

            if (rsa == null)
            {
                throw new InvalidOperationException("The OpenID Connect client certificate must include an RSA private key for PS256 client assertions.");
            }
        }

        internal static string CreateClientAssertion(
            string clientId,
            string tokenEndpoint,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // The claims are iss and sub set to the client id, aud set to the token endpoint, a
            // random jti and iat. The token is valid from now until five minutes later and is
            // signed RSASSA-PSS SHA-256 (PS256).
            var issuedAt = DateTime.UtcNow;
            var credentials = new Microsoft.IdentityModel.Tokens.SigningCredentials(
                new Microsoft.IdentityModel.Tokens.X509SecurityKey(certificate),
                Microsoft.IdentityModel.Tokens.SecurityAlgorithms.RsaSsaPssSha256);

            var token = new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(
                clientId,
                tokenEndpoint,
                new[]
                {
                    new System.Security.Claims.Claim("sub", clientId),
                    new System.Security.Claims.Claim("jti", Guid.NewGuid().ToString()),
                    new System.Security.Claims.Claim(
                        "iat",
                        Microsoft.IdentityModel.Tokens.EpochTime.GetIntDate(issuedAt).ToString(),
                        System.Security.Claims.ClaimValueTypes.Integer64)
                },
                issuedAt,
                issuedAt.AddMinutes(5),
                credentials);

            // The x5t#S256 header carries the base64url SHA-256 hash of the DER certificate bytes,
            // which lets the provider match the signing certificate.
            token.Header["x5t#S256"] = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(
                System.Security.Cryptography.SHA256.HashData(certificate.RawData));

            // Produces the compact header.payload.signature form expected in the client_assertion
            // parameter.
            return new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
