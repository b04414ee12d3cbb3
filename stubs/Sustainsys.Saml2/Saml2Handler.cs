// Stand-in for the Sustainsys.Saml2 ASP.NET Core handler (not served); see Configuration.cs.
// Challenge: an AuthnRequest to the first identity provider over the HTTP-Redirect binding, with
// the authentication properties protected in RelayState. {ModulePath}/Acs: a SAMLResponse posted
// by the provider, accepted only with a valid signature by one of its signing keys, a Success
// status and a current assertion; its NameID and attributes become the principal's claims, which
// is signed in to the SignInScheme.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.WebSso;

namespace Sustainsys.Saml2.AspNetCore2
{
    public static class Saml2Defaults
    {
        public const string Scheme = "Saml2";
    }

    public class Saml2Notifications
    {
        /// <summary>Called with the result of a response before the principal is signed in.</summary>
        public Action<CommandResult, XmlElement> AcsCommandResultCreated { get; set; } = (_, _) => { };
    }

    public class Saml2Options : AuthenticationSchemeOptions
    {
        public string SignInScheme { get; set; }
        public string SignOutScheme { get; set; }
        public SPOptions SPOptions { get; set; } = new SPOptions();
        public List<IdentityProvider> IdentityProviders { get; } = new();
        public Saml2Notifications Notifications { get; set; } = new Saml2Notifications();
        public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; }
    }

    /// <summary>Fills what the options need at run time: the protector for RelayState.</summary>
    public class PostConfigureSaml2Options : IPostConfigureOptions<Saml2Options>
    {
        private readonly IDataProtectionProvider _dataProtection;

        public PostConfigureSaml2Options(IDataProtectionProvider dataProtection)
        {
            _dataProtection = dataProtection;
        }

        public void PostConfigure(string name, Saml2Options options)
        {
            options.StateDataFormat ??= new PropertiesDataFormat(_dataProtection.CreateProtector(typeof(Saml2Handler).FullName, name));
        }
    }

    public class Saml2Handler : AuthenticationHandler<Saml2Options>, IAuthenticationRequestHandler
    {
        private const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string StatusSuccess = "urn:oasis:names:tc:SAML:2.0:status:Success";

        public Saml2Handler(IOptionsMonitor<Saml2Options> options, ILoggerFactory logger, UrlEncoder encoder)
            : base(options, logger, encoder)
        {
        }

        private string AcsPath => Options.SPOptions.ModulePath.TrimEnd('/') + "/Acs";

        protected override Task<AuthenticateResult> HandleAuthenticateAsync() => Task.FromResult(AuthenticateResult.NoResult());

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            var idp = Options.IdentityProviders.FirstOrDefault(m => m.SingleSignOnServiceUrl != null)
                ?? throw new InvalidOperationException("No identity provider with a single sign-on address is configured.");

            var acs = Request.Scheme + "://" + Request.Host + Request.PathBase + AcsPath;
            var nameIdFormat = Options.SPOptions.NameIdPolicy?.FormatUri;
            var request = new StringBuilder()
                .Append($"<samlp:AuthnRequest xmlns:samlp=\"{Protocol}\" xmlns:saml=\"{Assertion}\" ID=\"_{Guid.NewGuid():N}\" Version=\"2.0\"")
                .Append($" IssueInstant=\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\" Destination=\"{SecurityElement(idp.SingleSignOnServiceUrl.ToString())}\"")
                .Append($" AssertionConsumerServiceURL=\"{SecurityElement(acs)}\" ProtocolBinding=\"{Saml2Binding.HttpPostUri}\">")
                .Append(Options.SPOptions.EntityId == null ? "" : $"<saml:Issuer>{SecurityElement(Options.SPOptions.EntityId.Id)}</saml:Issuer>")
                .Append(nameIdFormat == null ? "" : $"<samlp:NameIDPolicy Format=\"{nameIdFormat}\"{(Options.SPOptions.NameIdPolicy.AllowCreate is bool allow ? $" AllowCreate=\"{allow.ToString().ToLowerInvariant()}\"" : "")}/>")
                .Append("</samlp:AuthnRequest>")
                .ToString();

            using var buffer = new MemoryStream();
            using (var deflate = new DeflateStream(buffer, CompressionLevel.Optimal, true))
            {
                deflate.Write(Encoding.UTF8.GetBytes(request));
            }

            var relayState = Options.StateDataFormat.Protect(properties);
            var separator = idp.SingleSignOnServiceUrl.Query.Length > 0 ? "&" : "?";
            Response.Redirect(idp.SingleSignOnServiceUrl + separator + "SAMLRequest=" + Uri.EscapeDataString(Convert.ToBase64String(buffer.ToArray())) + "&RelayState=" + Uri.EscapeDataString(relayState));
            return Task.CompletedTask;
        }

        public async Task<bool> HandleRequestAsync()
        {
            if (!Request.Path.Equals(AcsPath, StringComparison.OrdinalIgnoreCase) || !HttpMethods.IsPost(Request.Method) || !Request.HasFormContentType)
            {
                return false;
            }

            var form = await Request.ReadFormAsync();
            var relayState = form["RelayState"].ToString();
            var properties = string.IsNullOrEmpty(relayState) ? null : Options.StateDataFormat.Unprotect(relayState);

            var principal = ReadResponse(form["SAMLResponse"].ToString(), properties == null, out var response, out var error);
            if (principal == null)
            {
                Logger.LogWarning("SAML2 response refused: {Error}", error);
                Response.StatusCode = StatusCodes.Status401Unauthorized;
                return true;
            }

            properties ??= new AuthenticationProperties();
            var result = new CommandResult { Principal = principal, Location = Options.SPOptions.ReturnUrl };
            Options.Notifications.AcsCommandResultCreated(result, response);

            await Context.SignInAsync(Options.SignInScheme, result.Principal, properties);
            Response.Redirect(properties.RedirectUri ?? result.Location?.ToString() ?? "/");
            return true;
        }

        private ClaimsPrincipal ReadResponse(string samlResponse, bool unsolicited, out XmlElement response, out string error)
        {
            response = null;
            if (string.IsNullOrEmpty(samlResponse))
            {
                error = "no SAMLResponse";
                return null;
            }

            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse)));
            response = document.DocumentElement;
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("samlp", Protocol);
            ns.AddNamespace("saml", Assertion);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            var issuer = response.SelectSingleNode("saml:Issuer", ns)?.InnerText ?? response.SelectSingleNode("saml:Assertion/saml:Issuer", ns)?.InnerText;
            var idp = Options.IdentityProviders.FirstOrDefault(m => m.EntityId?.Id == issuer);
            if (idp == null)
            {
                error = $"unknown issuer '{issuer}'";
                return null;
            }

            if (unsolicited && !idp.AllowUnsolicitedAuthnResponse)
            {
                error = "unsolicited response";
                return null;
            }

            if (response.SelectSingleNode("samlp:Status/samlp:StatusCode", ns) is not XmlElement status || status.GetAttribute("Value") != StatusSuccess)
            {
                error = "status is not Success";
                return null;
            }

            if (response.SelectSingleNode("saml:Assertion", ns) is not XmlElement assertion)
            {
                error = "no assertion";
                return null;
            }

            // The response or the assertion itself must carry a signature by one of the keys.
            if (!IsSigned(response, idp) && !IsSigned(assertion, idp))
            {
                error = "no valid signature";
                return null;
            }

            if (assertion.SelectSingleNode("saml:Conditions", ns) is XmlElement conditions)
            {
                var now = DateTime.UtcNow;
                if (DateTime.TryParse(conditions.GetAttribute("NotBefore"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var notBefore) && now < notBefore.AddMinutes(-2)
                    || DateTime.TryParse(conditions.GetAttribute("NotOnOrAfter"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var notOnOrAfter) && now >= notOnOrAfter.AddMinutes(2))
                {
                    error = "assertion expired or not yet valid";
                    return null;
                }

                var audiences = conditions.SelectNodes("saml:AudienceRestriction/saml:Audience", ns).OfType<XmlNode>().Select(m => m.InnerText).ToList();
                if (audiences.Count > 0 && Options.SPOptions.EntityId != null && !audiences.Contains(Options.SPOptions.EntityId.Id))
                {
                    error = "assertion is for another audience";
                    return null;
                }
            }

            var nameId = assertion.SelectSingleNode("saml:Subject/saml:NameID", ns)?.InnerText;
            if (string.IsNullOrEmpty(nameId))
            {
                error = "no NameID";
                return null;
            }

            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, nameId, ClaimValueTypes.String, issuer),
                new Claim(ClaimTypes.Name, nameId, ClaimValueTypes.String, issuer)
            };

            foreach (XmlElement attribute in assertion.SelectNodes("saml:AttributeStatement/saml:Attribute", ns))
            {
                foreach (XmlNode value in attribute.SelectNodes("saml:AttributeValue", ns))
                {
                    claims.Add(new Claim(attribute.GetAttribute("Name"), value.InnerText, ClaimValueTypes.String, issuer));
                }
            }

            error = null;
            return new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        }

        private static bool IsSigned(XmlElement element, IdentityProvider idp)
        {
            var signature = element.ChildNodes.OfType<XmlElement>().FirstOrDefault(m => m.LocalName == "Signature" && m.NamespaceURI == SignedXml.XmlDsigNamespaceUrl);
            if (signature == null)
            {
                return false;
            }

            var signedXml = new SignedXml(element);
            signedXml.LoadXml(signature);

            // The signature must cover this element, not some other part of the document.
            var id = element.GetAttribute("ID");
            if (signedXml.SignedInfo.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]).Uri != "#" + id)
            {
                return false;
            }

            return idp.SigningKeys.Any(key => signedXml.CheckSignature(key, true));
        }

        private static string SecurityElement(string value) => System.Security.SecurityElement.Escape(value);
    }
}
