/*
 * Builds an AuthenticationMethod from its parameters and, unless Configuration is set, creates it
 * through the model service before writing it; the cmdlet also answers to
 * New-PSUAuthenticationMethod. Parameter sets separate the OIDC, WSFed, SAML2, Form and LogoutUrl
 * options, while Type, ScriptBlock, Disabled and Configure apply in every set. Every property is
 * copied across whichever set is used, so options from other sets stay at their defaults.
 * LoadMetadata is the only derived value.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System;
using System.Management.Automation;

namespace Universal
{
    [Alias("New-PSUAuthenticationMethod")]
    [Cmdlet(VerbsCommon.Set, "PSUAuthenticationMethod", DefaultParameterSetName = "Type")]
    public class SetAuthenticationMethodCommand : GrpcCommand
    {
        [Parameter]
        public ScriptBlock ScriptBlock { get; set; }

        [Parameter]
        public AuthenticationMethodType Type { get; set; }

        [Parameter]
        public SwitchParameter Disabled { get; set; }

        /// <summary>
        /// Defaults to code and, like Scopes, is copied onto the method even when the OIDC set is
        /// not in use.
        /// </summary>
        [Parameter(ParameterSetName = "OIDC")]
        public string ResponseType { get; set; } = "code";

        [Parameter(ParameterSetName = "SAML2", Mandatory = true)]
        [Parameter(ParameterSetName = "OIDC", Mandatory = true)]
        [Parameter(ParameterSetName = "WSFed", Mandatory = true)]
        public string CallbackPath { get; set; }

        [Parameter(ParameterSetName = "OIDC", Mandatory = true)]
        public string ClientId { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        public string ClientSecret { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        public string ClientCertificate { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        public string ClientCertificatePassword { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        public string Resource { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        public string Authority { get; set; }

        /// <summary>
        /// SaveTokens and UseTokenLifetime are plain bools, not switches, so they take an explicit
        /// $true or $false; UseTokenLifetime is shared by OIDC and WSFed.
        /// </summary>
        [Parameter(ParameterSetName = "OIDC")]
        public bool SaveTokens { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        [Parameter(ParameterSetName = "WSFed")]
        public bool UseTokenLifetime { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        public SwitchParameter RequireMfa { get; set; }

        [Parameter(ParameterSetName = "OIDC")]
        public bool GetClaimsFromUserInfoEndpoint { get; set; }

        /// <summary>
        /// Passed through unchanged as one space-separated string.
        /// </summary>
        [Parameter(ParameterSetName = "OIDC")]
        public string Scopes { get; set; } = "openid profile groups";

        /// <summary>
        /// LogoutUrl sits in its own set, so it cannot be combined with OIDC, WSFed, SAML2 or Form
        /// options.
        /// </summary>
        [Parameter(ParameterSetName = "LogoutUrl")]
        public string LogoutUrl { get; set; }


        [Parameter(ParameterSetName = "OIDC")]
        [Parameter(ParameterSetName = "WSFed")]
        public string CorrelationCookieSameSite { get; set; }

        [Parameter(ParameterSetName = "WSFed", Mandatory = true)]
        public string Wtrealm { get; set; }
        [Parameter(ParameterSetName = "WSFed", Mandatory = true)]
        public string Wreply { get; set; }

        /// <summary>
        /// Required for WSFed and optional for SAML2; it is also accepted as MetadataUrl.
        /// </summary>
        [Parameter(ParameterSetName = "WSFed", Mandatory = true)]
        [Parameter(ParameterSetName = "SAML2")]
        [Alias("MetadataUrl")]
        public string MetadataAddress { get; set; }

        [Parameter(ParameterSetName = "SAML2")]
        public string SigningKey { get; set; }

        [Parameter(ParameterSetName = "SAML2")]
        public string EntityId { get; set; }

        [Parameter(ParameterSetName = "SAML2")]
        public string IdentityProviderEntityId { get; set; }

        [Parameter(ParameterSetName = "SAML2")]
        public string ServiceCertificate { get; set; }

        /// <summary>
        /// When this is empty in the SAML2 set, LoadMetadata is set to true after the method is
        /// built. For example, SAML2 with only CallbackPath and MetadataAddress ends with
        /// LoadMetadata true, while passing a URL leaves LoadMetadata equal to the switch.
        /// </summary>
        [Parameter(ParameterSetName = "SAML2")]
        public string SingleSignOnServiceUrl { get; set; }

        /// <summary>
        /// Configure belongs to every set and is stored as the ScriptBlock itself, unlike
        /// ScriptBlock, which is stored as text.
        /// </summary>
        [Parameter]
        public ScriptBlock Configure { get; set; }

        [Parameter(ParameterSetName = "SAML2")]
        public SwitchParameter AllowUnsolicitedAuthnResponse { get; set; }

        [Parameter(ParameterSetName = "SAML2")]
        [ValidateSet("undefined", "persistent", "transient")]
        public string NameIdPolicy { get; set; }

        /// <summary>
        /// Forces LoadMetadata on; SAML2 can also turn it on without this switch.
        /// </summary>
        [Parameter(ParameterSetName = "SAML2")]
        public SwitchParameter LoadMetadata { get; set; }

        /// <summary>
        /// Form-set options for native login and a domain, copied straight onto the method.
        /// </summary>
        [Parameter(ParameterSetName = "Form")]
        public SwitchParameter Native { get; set; }

        [Parameter(ParameterSetName = "Form")]
        public string Domain { get; set; }

        protected override void ProcessRecord()
        {
            var authenticationMethod = new AuthenticationMethod() 
            { 
                Type = Type, 
                Settings = ScriptBlock?.ToString(), 
                Disabled = Disabled, 
                Source= "authentication.ps1",
                Domain = Domain,
                Native = Native,

                // Common Web Properties
                CallbackPath = CallbackPath,

                // OIDC/WSFed
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                ClientCertificate = ClientCertificate,
                ClientCertificatePassword = ClientCertificatePassword,
                Resource = Resource,
                Authority = Authority,
                ResponseType = ResponseType,
                SaveTokens = SaveTokens,
                UseTokenLifetime = UseTokenLifetime,
                GetClaimsFromUserInfoEndpoint = GetClaimsFromUserInfoEndpoint,
                Scopes = Scopes,
                CorrelationCookieSameSite = CorrelationCookieSameSite,
                RequireMfa = RequireMfa,
                LogoutUrl = LogoutUrl,

                SigningKey = SigningKey,
                MetadataAddress = MetadataAddress,

                // WSFed
                Wtrealm = Wtrealm,
                Wreply = Wreply,

                // SAML2
                SingleSignOnServiceUrl = SingleSignOnServiceUrl,
                EntityId = EntityId,
                IdentityProviderEntityId = IdentityProviderEntityId,
                ServiceCertificate = ServiceCertificate,
                Configure = Configure,
                AllowUnsolicitedAuthnResponse = AllowUnsolicitedAuthnResponse,
                NameIdPolicy = NameIdPolicy
            };

            // If it's SAML2 and SSO Url was not specified, load metadata since we need the SSO url
            authenticationMethod.LoadMetadata = LoadMetadata || (ParameterSetName == "SAML2" && string.IsNullOrEmpty(SingleSignOnServiceUrl));

            // When Configuration is false, the method returned by CreateAsync replaces the local
            // object and is what gets written.
            if (!Configuration)
            {
                authenticationMethod = GetService<IModelService<AuthenticationMethod>>().CreateAsync(authenticationMethod).ToResult();
            }
            WriteObject(authenticationMethod);
        }

    }
}
