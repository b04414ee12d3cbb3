// Stand-in for the Sustainsys.Saml2 SAML2 service-provider library, which no package registry
// serves. Written from this code base's calls (Saml2AuthenticationMethod, the authorization
// result handler): the configuration types, metadata loading and an authentication handler that
// sends HTTP-Redirect AuthnRequests and accepts signed HTTP-POST responses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.Metadata;
using Sustainsys.Saml2.Saml2P;
using Sustainsys.Saml2.WebSso;

namespace Sustainsys.Saml2.Metadata
{
    /// <summary>A SAML2 entity id.</summary>
    public class EntityId
    {
        public EntityId(string id)
        {
            Id = id;
        }

        public string Id { get; set; }

        public override string ToString() => Id;
    }

    /// <summary>What an identity provider's metadata document says about it.</summary>
    public class IdpMetadata
    {
        public EntityId EntityId { get; set; }
        public Uri SingleSignOnServiceUrl { get; set; }
        public Saml2BindingType Binding { get; set; } = Saml2BindingType.HttpRedirect;
        public List<X509Certificate2> SigningKeys { get; } = new();
    }

    public static class MetadataLoader
    {
        public const string MetadataNamespace = "urn:oasis:names:tc:SAML:2.0:metadata";
        private const string DSigNamespace = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// Reads an identity provider's metadata from a URL or a file: its entity id, its
        /// single sign-on service (the HTTP-Redirect binding first) and its signing certificates.
        /// </summary>
        public static IdpMetadata LoadIdp(string metadataLocation)
        {
            string xml;
            if (Uri.TryCreate(metadataLocation, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using var client = new HttpClient();
                xml = client.GetStringAsync(uri).GetAwaiter().GetResult();
            }
            else
            {
                xml = System.IO.File.ReadAllText(metadataLocation);
            }

            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.LoadXml(xml);
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("md", MetadataNamespace);
            ns.AddNamespace("ds", DSigNamespace);

            var entity = document.SelectSingleNode("//md:EntityDescriptor", ns) as XmlElement
                ?? throw new InvalidOperationException("The metadata has no EntityDescriptor.");
            var metadata = new IdpMetadata { EntityId = new EntityId(entity.GetAttribute("entityID")) };

            var services = entity.SelectNodes("md:IDPSSODescriptor/md:SingleSignOnService", ns).OfType<XmlElement>().ToList();
            var service = services.FirstOrDefault(s => s.GetAttribute("Binding") == Saml2Binding.HttpRedirectUri)
                ?? services.FirstOrDefault(s => s.GetAttribute("Binding") == Saml2Binding.HttpPostUri);
            if (service != null)
            {
                metadata.SingleSignOnServiceUrl = new Uri(service.GetAttribute("Location"));
                metadata.Binding = service.GetAttribute("Binding") == Saml2Binding.HttpPostUri ? Saml2BindingType.HttpPost : Saml2BindingType.HttpRedirect;
            }

            foreach (XmlElement key in entity.SelectNodes("md:IDPSSODescriptor/md:KeyDescriptor", ns))
            {
                var use = key.GetAttribute("use");
                if (use.Length > 0 && use != "signing")
                {
                    continue;
                }

                foreach (XmlNode certificate in key.SelectNodes(".//ds:X509Certificate", ns))
                {
                    metadata.SigningKeys.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.InnerText.Trim())));
                }
            }

            return metadata;
        }
    }
}

namespace Sustainsys.Saml2.Saml2P
{
    /// <summary>The NameID formats of SAML2 core, section 8.3.</summary>
    public enum NameIdFormat
    {
        NotConfigured,
        Unspecified,
        EmailAddress,
        X509SubjectName,
        WindowsDomainQualifiedName,
        KerberosPrincipalName,
        EntityIdentifier,
        Persistent,
        Transient
    }

    public class Saml2NameIdPolicy
    {
        public Saml2NameIdPolicy(bool? allowCreate, NameIdFormat format)
        {
            AllowCreate = allowCreate;
            Format = format;
        }

        public bool? AllowCreate { get; }
        public NameIdFormat Format { get; }

        /// <summary>The format's URI as it goes into an AuthnRequest, or null when not configured.</summary>
        public string FormatUri => Format switch
        {
            NameIdFormat.NotConfigured => null,
            NameIdFormat.Unspecified => "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified",
            NameIdFormat.EmailAddress => "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress",
            NameIdFormat.X509SubjectName => "urn:oasis:names:tc:SAML:1.1:nameid-format:X509SubjectName",
            NameIdFormat.WindowsDomainQualifiedName => "urn:oasis:names:tc:SAML:1.1:nameid-format:WindowsDomainQualifiedName",
            NameIdFormat.KerberosPrincipalName => "urn:oasis:names:tc:SAML:2.0:nameid-format:kerberos",
            NameIdFormat.EntityIdentifier => "urn:oasis:names:tc:SAML:2.0:nameid-format:entity",
            NameIdFormat.Persistent => "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent",
            _ => "urn:oasis:names:tc:SAML:2.0:nameid-format:transient"
        };
    }
}

namespace Sustainsys.Saml2.WebSso
{
    public enum Saml2BindingType
    {
        HttpRedirect,
        HttpPost,
        Artifact
    }

    public static class Saml2Binding
    {
        public const string HttpRedirectUri = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        public const string HttpPostUri = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
    }

    /// <summary>The outcome of handling a SAML2 response: the signed-in principal.</summary>
    public class CommandResult
    {
        public ClaimsPrincipal Principal { get; set; }
        public Uri Location { get; set; }
    }
}

namespace Sustainsys.Saml2.Configuration
{
    /// <summary>The service provider's own settings.</summary>
    public class SPOptions
    {
        /// <summary>Where the browser goes after sign-in when the challenge named no place.</summary>
        public Uri ReturnUrl { get; set; }
        public EntityId EntityId { get; set; }
        public Saml2NameIdPolicy NameIdPolicy { get; set; } = new Saml2NameIdPolicy(null, NameIdFormat.NotConfigured);
        public List<X509Certificate2> ServiceCertificates { get; } = new();
        /// <summary>The path under which the assertion consumer service ({ModulePath}/Acs) is served.</summary>
        public string ModulePath { get; set; } = "/Saml2";
    }
}

namespace Sustainsys.Saml2
{
    /// <summary>The certificates that an identity provider signs its responses with.</summary>
    public class SigningKeySet : List<X509Certificate2>
    {
        public void AddConfiguredKey(X509Certificate2 certificate) => Add(certificate);
    }

    /// <summary>An identity provider the service provider sends users to.</summary>
    public class IdentityProvider
    {
        private bool _loadMetadata;

        public IdentityProvider(EntityId entityId, SPOptions spOptions)
        {
            EntityId = entityId;
            SPOptions = spOptions;
        }

        public EntityId EntityId { get; }
        public SPOptions SPOptions { get; }
        public string MetadataLocation { get; set; }
        public Saml2BindingType Binding { get; set; } = Saml2BindingType.HttpRedirect;
        public Uri SingleSignOnServiceUrl { get; set; }
        public SigningKeySet SigningKeys { get; } = new();
        public bool AllowUnsolicitedAuthnResponse { get; set; }

        /// <summary>
        /// Setting it loads the metadata at MetadataLocation: the sign-on address and the signing
        /// keys not set already are taken from there.
        /// </summary>
        public bool LoadMetadata
        {
            get => _loadMetadata;
            set
            {
                _loadMetadata = value;
                if (value && !string.IsNullOrEmpty(MetadataLocation))
                {
                    var metadata = MetadataLoader.LoadIdp(MetadataLocation);
                    SingleSignOnServiceUrl ??= metadata.SingleSignOnServiceUrl;
                    if (SigningKeys.Count == 0)
                    {
                        SigningKeys.AddRange(metadata.SigningKeys);
                    }
                }
            }
        }
    }
}
