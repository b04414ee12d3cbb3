/*
 * Options for the integrated scheme, adding nothing to base options.
 */
using Microsoft.AspNetCore.Authentication;

namespace PowerShellUniversal.Authentication;

public class IntegratedOptions : AuthenticationSchemeOptions
{
    
}
