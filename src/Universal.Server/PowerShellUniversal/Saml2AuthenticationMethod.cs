/*
 * Builds a SAML2 sign-in scheme at runtime from the first SAML2 authentication method stored in
 * the database. AddServices registers the post-configure helper, and Configure then reads the
 * stored method and builds Saml2Options: service provider settings, identity providers, service
 * certificates and a claim evaluation hook. It then post-configures those options, puts them into
 * the named options cache under "Saml2" and adds a scheme served by Saml2Handler.
 * AddAuthentication does nothing, so the scheme exists only after Configure runs; sign-in and
 * sign-out go through the cookie scheme.
 */
using PowerShellUniversal.Extensibility;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Sustainsys.Saml2;
using Sustainsys.Saml2.AspNetCore2;
using Sustainsys.Saml2.Metadata;

namespace PowerShellUniversal
{
    public class Saml2AuthenticationMethod : IAuthenticationMethod
    {
        public string SchemeName => "Saml2";
        public bool DynamicConfiguration => true;
        public void AddAuthentication(AuthenticationBuilder builder, IConfiguration configuration)
        {
        }

        public void AddServices(IServiceCollection services)
        {
            // Resolved in Configure to finish options that are built by hand rather than through
            // the options pipeline.
            services.AddSingleton<PostConfigureSaml2Options>();
        }

        public void Configure(IServiceProvider serviceProvider, IAuthenticationSchemeProvider authenticationSchemeProvider)
        {
            using var scope = serviceProvider.CreateScope();
            var optionsMonitorCache = scope.ServiceProvider.GetRequiredService<IOptionsMonitorCache<Saml2Options>>();
            var postOptions = scope.ServiceProvider.GetRequiredService<PostConfigureSaml2Options>();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            // When no SAML2 method is stored, a disabled placeholder is used, so the early return
            // below covers both the missing and the disabled case.
            var authMethod = database.Get<AuthenticationMethod>().FirstOrDefault(m => m.Type == AuthenticationMethodType.Saml2) ?? new AuthenticationMethod() { Disabled = true };

            if (authMethod.Disabled)
            {
                return;
            }

            // CallbackPath becomes ReturnUrl through the single-string Uri constructor, which
            // needs an absolute URI; null is rejected here, and a relative value would throw
            // there.
            if( authMethod.CallbackPath == null )                
            {
                throw new Exception("CallbackPath is required");
            }
            
            var options = new Saml2Options()
            {
                SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme,
                SignOutScheme = CookieAuthenticationDefaults.AuthenticationScheme,
                SPOptions = new Sustainsys.Saml2.Configuration.SPOptions()
                {
                    ReturnUrl = new Uri(authMethod.CallbackPath), 
                }
            };

            if( authMethod.EntityId.IsNotNullOrEmpty() )
            {
                options.SPOptions.EntityId = new EntityId(authMethod.EntityId);
            }

            // Parsed case-insensitively against NameIdFormat member names; a value that fails to
            // parse is ignored and the library default policy stays.
            if( authMethod.NameIdPolicy.IsNotNullOrEmpty() && Enum.TryParse<Sustainsys.Saml2.Saml2P.NameIdFormat>(authMethod.NameIdPolicy, true, out var nameIdFormat) )
            {
                options.SPOptions.NameIdPolicy = new Sustainsys.Saml2.Saml2P.Saml2NameIdPolicy(null, nameIdFormat);
            }

            // There doesn't appear to be an easy way to get a claims evaluator here
            options.Notifications.AcsCommandResultCreated = (the_result, _) =>
            {
                // A fresh scope is created for each assertion result because the outer scope is
                // disposed when Configure returns; the callback is synchronous, so the evaluator
                // is awaited by blocking, and its result replaces the principal.
                using var scope = serviceProvider.CreateScope();
                var evaluator = scope.ServiceProvider.GetRequiredService<IClaimsEvaluator>();
                the_result.Principal = evaluator.EvaluateAsync(the_result.Principal, null, false, null).GetAwaiter().GetResult();
            };

            // Metadata-only setup: with no explicit IdP entity ID, the metadata is fetched once
            // now just to learn the entity ID, and the IdP is also told to load metadata from the
            // same address. The two IdP blocks test opposite conditions, so at most one adds an
            // IdP.
            if( authMethod.IdentityProviderEntityId == null && !string.IsNullOrEmpty(authMethod.MetadataAddress) ) 
            {
                var metaData = MetadataLoader.LoadIdp(authMethod.MetadataAddress);
                var idp = new Sustainsys.Saml2.IdentityProvider(metaData.EntityId, options.SPOptions)
                {
                    MetadataLocation = authMethod.MetadataAddress,
                    LoadMetadata = true
                };

                options.IdentityProviders.Add(idp);
            }

            if( authMethod.IdentityProviderEntityId != null )
            {
                var idp = new Sustainsys.Saml2.IdentityProvider(new EntityId(authMethod.IdentityProviderEntityId), options.SPOptions);

                if( !string.IsNullOrEmpty(authMethod.SingleSignOnServiceUrl) )
                {
                    // Supplying an SSO URL also fixes the binding to HTTP-Redirect.
                    idp.Binding = Sustainsys.Saml2.WebSso.Saml2BindingType.HttpRedirect;                
                    idp.SingleSignOnServiceUrl = new Uri(authMethod.SingleSignOnServiceUrl);
                }
                
                if( !string.IsNullOrEmpty(authMethod.MetadataAddress) )
                {
                    idp.MetadataLocation = authMethod.MetadataAddress;
                }

                if( !string.IsNullOrEmpty(authMethod.SigningKey) )
                {
                    // The string is passed to the X509Certificate2 file-name constructor, so it
                    // must be a path to a certificate file.
                    idp.SigningKeys.AddConfiguredKey(new System.Security.Cryptography.X509Certificates.X509Certificate2(authMethod.SigningKey));
                }

                if (authMethod.LoadMetadata)
                {
                    idp.LoadMetadata = true;
                }
                
                // Copied unconditionally, so the stored flag always overrides the library default.
                idp.AllowUnsolicitedAuthnResponse = authMethod.AllowUnsolicitedAuthnResponse;

                options.IdentityProviders.Add(idp);
            }

            if( !string.IsNullOrEmpty(authMethod.ServiceCertificate) )
            {
                // ServiceCertificate is treated as a file path when such a file exists; a null
                // password picks the constructor without one.
                if( System.IO.File.Exists(authMethod.ServiceCertificate) )
                {
                    if( authMethod.ServiceCertificatePassword == null )
                    {
                        options.SPOptions.ServiceCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(authMethod.ServiceCertificate));
                    }
                    else
                    {
                        options.SPOptions.ServiceCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(authMethod.ServiceCertificate, authMethod.ServiceCertificatePassword));
                    }
                }
                else
                {
                    // Not a file, so let's check certificate store by sub
                    using var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                    // OpenExistingOnly makes opening fail rather than create the LocalMachine
                    // personal store.
                    store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                    // validOnly is false, so expired or untrusted certificates still match; the
                    // first match is used and no match throws.
                    var certificates = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectDistinguishedName, authMethod.ServiceCertificate, false);

                    if( certificates.Count > 0 )
                    {
                        options.SPOptions.ServiceCertificates.Add(certificates[0]);
                    }
                    else
                    {
                        throw new Exception("Unable to find certificate with subject name " + authMethod.ServiceCertificate);
                    }
                }
            }

            // The optional delegate gets the last say before post-configuration runs.
            authMethod.Configure?.Invoke(options);
                        
            // Post-configuration is run by hand because these options never pass through the
            // options factory.
            postOptions.PostConfigure("Saml2", options);
            // TryAdd does not replace an existing entry, so the old options are removed first; a
            // repeated Configure thus takes effect.
            optionsMonitorCache.TryRemove("Saml2");
            optionsMonitorCache.TryAdd("Saml2", options);            
            // TryAddScheme leaves an existing "Saml2" scheme in place; its handler then reads the
            // refreshed options from the cache.
            authenticationSchemeProvider.TryAddScheme(new AuthenticationScheme("Saml2", "SAML2", typeof(Saml2Handler)));            
        }
    }
}
