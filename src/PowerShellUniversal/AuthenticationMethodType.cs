namespace PowerShellUniversal
{
    public enum AuthenticationMethodType
    {
        /// <summary>
        /// Values come from position. Add new methods after Daldevel so existing numbers keep
        /// their meaning.
        /// </summary>
        Form,
        Windows,
        Certificate,
        OpenIDConnect,
        WSFederation,
        Saml2,
        Basic,
        Daldevel,
        None,
        PowerShellScript,
        ReverseProxy
    }
}
