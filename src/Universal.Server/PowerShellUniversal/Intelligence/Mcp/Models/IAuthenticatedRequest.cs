/*
 * Defines the identity fields a request carries: the user name, the role list, and whether the
 * caller is authenticated.
 */
using ModelContextProtocol.Protocol;
using PowerShellUniversal.Models.Intelligence;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PowerShellUniversal.Intelligence.Mcp.Models
{
    public interface IAuthenticatedRequest
    {
        string UserIdentityName { get; set; }

        List<string> UserRoles { get; set; }

        bool IsAuthenticated { get; set; }
    }
}
