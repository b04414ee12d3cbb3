/*
 * Declares the Desktop authentication scheme name and an options type that adds no settings.
 */
using Microsoft.AspNetCore.Authentication;

namespace PowerShellUniversal;

public class DesktopAuthDefaults
{
    public const string SchemeName = "Desktop";
}

public class DesktopAuthSchemeOptions : AuthenticationSchemeOptions
{
}
