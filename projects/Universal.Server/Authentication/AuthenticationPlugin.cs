using System.Collections.Generic;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.Authentication;

/// <summary>
/// The server's own sign-in methods as plug-in features, registered with the plug-in loader at
/// start so that AddAuthenticationServices and the authentication.ps1 script find them through
/// GetFeatures&lt;IAuthenticationMethod&gt;().
/// </summary>
public class AuthenticationPlugin : IPlugin
{
    public string Name => "Authentication";
    public string Identifier => "PowerShellUniversal.Authentication";
    public string Version => "1.0";
    public string Description => "Sign-in methods: Basic, Windows (Negotiate), OpenID Connect, SAML2, WS-Federation and the vendor account.";

    public IEnumerable<IFeature> Features { get; } = new IFeature[]
    {
        new BasicAuthenticationMethod(),
        new WindowsAuthenticationMethod(),
        new OpenIdConnectAuthenticationMethod(),
        new Saml2AuthenticationMethod(),
        new WSFederationAuthenticationMethod(),
        new DaldevelAuthenticationMethod()
    };
}
