using System.Management.Automation;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>
    /// One sign-in method (forms, Windows, OpenID Connect, WS-Federation, SAML2 and so on) and the
    /// settings of its handler. Methods are matched by Type, so each type is configured once.
    /// Configure is an optional script that receives the handler options last; it is not stored.
    /// </summary>
    [DataContract, SerializerHint("Set-PSUAuthenticationMethod")]
    [ModelDescription("A sign-in method, such as forms, Windows, OpenID Connect, WS-Federation or SAML2, with its settings.")]
    public class AuthenticationMethod : IConfigurationModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Type")]
        public AuthenticationMethodType Type { get; set; }

        /// <summary>
        /// The forms sign-in script text.
        /// </summary>
        [DataMember(Order = 3), SerializerHint("ScriptBlock", typeof(ScriptBlock))]
        public string Settings { get; set; }

        [DataMember(Order = 4), SerializerHint("Disabled", typeof(SwitchParameter))]
        public bool Disabled { get; set; }

        /// <summary>
        /// Where the method was defined, such as "authentication.ps1" or "appsettings.json".
        /// </summary>
        [DataMember(Order = 5)]
        public string Source { get; set; }

        [DataMember(Order = 6), SerializerHint("Domain")]
        public string Domain { get; set; }

        [DataMember(Order = 7), SerializerHint("Native", typeof(SwitchParameter))]
        public bool Native { get; set; }

        [DataMember(Order = 8), SerializerHint("CallbackPath")]
        public string CallbackPath { get; set; }

        [DataMember(Order = 9), SerializerHint("ClientId")]
        public string ClientId { get; set; }

        [DataMember(Order = 10), SerializerHint("ClientSecret")]
        public string ClientSecret { get; set; }

        [DataMember(Order = 11), SerializerHint("ClientCertificate")]
        public string ClientCertificate { get; set; }

        [DataMember(Order = 12), SerializerHint("ClientCertificatePassword")]
        public string ClientCertificatePassword { get; set; }

        [DataMember(Order = 13), SerializerHint("Resource")]
        public string Resource { get; set; }

        [DataMember(Order = 14), SerializerHint("Authority")]
        public string Authority { get; set; }

        [DataMember(Order = 15), SerializerHint("ResponseType")]
        public string ResponseType { get; set; }

        [DataMember(Order = 16), SerializerHint("SaveTokens")]
        public bool SaveTokens { get; set; }

        [DataMember(Order = 17), SerializerHint("UseTokenLifetime")]
        public bool UseTokenLifetime { get; set; }

        [DataMember(Order = 18), SerializerHint("GetClaimsFromUserInfoEndpoint")]
        public bool GetClaimsFromUserInfoEndpoint { get; set; }

        [DataMember(Order = 19), SerializerHint("Scopes")]
        public string Scopes { get; set; }

        [DataMember(Order = 20), SerializerHint("CorrelationCookieSameSite")]
        public string CorrelationCookieSameSite { get; set; }

        [DataMember(Order = 21), SerializerHint("RequireMfa", typeof(SwitchParameter))]
        public bool RequireMfa { get; set; }

        [DataMember(Order = 22), SerializerHint("LogoutUrl")]
        public string LogoutUrl { get; set; }

        [DataMember(Order = 23), SerializerHint("SigningKey")]
        public string SigningKey { get; set; }

        [DataMember(Order = 24), SerializerHint("MetadataAddress")]
        public string MetadataAddress { get; set; }

        [DataMember(Order = 25), SerializerHint("Wtrealm")]
        public string Wtrealm { get; set; }

        [DataMember(Order = 26), SerializerHint("Wreply")]
        public string Wreply { get; set; }

        [DataMember(Order = 27), SerializerHint("SingleSignOnServiceUrl")]
        public string SingleSignOnServiceUrl { get; set; }

        [DataMember(Order = 28), SerializerHint("EntityId")]
        public string EntityId { get; set; }

        [DataMember(Order = 29), SerializerHint("IdentityProviderEntityId")]
        public string IdentityProviderEntityId { get; set; }

        [DataMember(Order = 30), SerializerHint("ServiceCertificate")]
        public string ServiceCertificate { get; set; }

        [DataMember(Order = 31)]
        public string ServiceCertificatePassword { get; set; }

        [DataMember(Order = 32), SerializerHint("AllowUnsolicitedAuthnResponse", typeof(SwitchParameter))]
        public bool AllowUnsolicitedAuthnResponse { get; set; }

        [DataMember(Order = 33), SerializerHint("NameIdPolicy")]
        public string NameIdPolicy { get; set; }

        [DataMember(Order = 34), SerializerHint("LoadMetadata", typeof(SwitchParameter))]
        public bool LoadMetadata { get; set; }

        [DataMember(Order = 35)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 36)]
        public string Module { get; set; }

        [DataMember(Order = 37)]
        public string Command { get; set; }

        [DataMember(Order = 38)]
        public string SourceModule { get; set; }

        [DataMember(Order = 39)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Run with the handler options after the stored settings are applied. Kept in memory only.
        /// </summary>
        [JsonIgnore, SerializerHint("Configure", typeof(ScriptBlock))]
        public ScriptBlock Configure { get; set; }

        /// <summary>
        /// Methods are equal when they have the same Type.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is AuthenticationMethod method && method.Type == Type;
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode();
        }
    }
}
