/*
 * Contract for identities: lookup and creation, updates, password checks, resets and complexity
 * rules, local-account checks, and per-identity settings.
 */
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IIdentityService
    {
        Task<Identity> GetIdentityAsync();

        /// <summary>
        /// Takes a name and an IdentitySource and returns an Identity.
        /// </summary>
        Identity GetOrCreateIdentity(string name, IdentitySource source);

        AppToken GetAppToken();

        Identity CreateIdentity(Identity identity);

        void UpdateIdentity(Identity identity);

        Task UpdateIdentityAsync(Identity identity);

        /// <summary>
        /// Returns an Identity, where ValidateLocalPassword below returns only a bool.
        /// </summary>
        Identity ValidatePassword(string userName, string password);

        bool ValidateLocalPassword(string userName, string password);

        bool ValidatePasswordComplexity(string password);

        void UpdatePassword(Identity identity);

        bool IsLocalAccount(string username);

        /// <summary>
        /// Takes the current password as well as the new one and reports the outcome as a bool.
        /// </summary>
        bool ResetPassword(string username, string password, string newPassword);

        void UpdateIdentitySettings(Identity identity, IdentitySettings settings);

        /// <summary>
        /// Takes a callback that edits IdentitySettings in place, where UpdateIdentitySettings
        /// takes a whole settings object.
        /// </summary>
        Task UpdateIdentitySettingsAsync(long identityId, System.Action<IdentitySettings> update);

        Task ResetIdentitySettingsAsync(long identityId);

        IdentitySettings GetIdentitySettings(Identity identity);
    }
}
