/*
 * Builds an AppToken for an identity and its roles.
 */
using PowerShellUniversal;

namespace UniversalAutomation.Common.Interfaces
{
    public interface IJwtGenerator
    {
        /// <summary>
        /// The roles are a params array, so any number can be passed, including none.
        /// </summary>
        AppToken Generate(Identity identity, params string[] roles);

        /// <summary>
        /// Takes the same inputs as the overload above plus an explicit expiration.
        /// </summary>
        AppToken Generate(Identity identity, string[] roles, System.DateTime expiration);

        AppToken Generate(Identity identity, string role, System.DateTime expiration);
    }
}
