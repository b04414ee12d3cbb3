/*
 * Identity management. It fetches, creates and updates identities, validates and changes
 * passwords, and reads or changes per-identity settings, with several members offered in both
 * synchronous and async forms.
 */
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation;

public interface IIdentityService
{
    Task<Identity> GetIdentityAsync();

    Identity GetOrCreateIdentity(string name, IdentitySource source);

    AppToken GetAppToken();

    Identity CreateIdentity(Identity identity);

    void UpdateIdentity(Identity identity);
    
    Task UpdateIdentityAsync(Identity identity);

    /// <summary>
    /// ValidatePassword yields an Identity, while ValidateLocalPassword and
    /// ValidatePasswordComplexity yield bools.
    /// </summary>
    Identity ValidatePassword(string userName, string password);

    bool ValidateLocalPassword(string userName, string password);

    bool ValidatePasswordComplexity(string password);

    void UpdatePassword(Identity identity);

    bool IsLocalAccount(string username);
    
    bool ResetPassword(string username, string password, string newPassword);
    
    void UpdateIdentitySettings(Identity identity, IdentitySettings settings);
    
    /// <summary>
    /// Settings are changed by id through a caller-supplied Action that edits the IdentitySettings
    /// instance.
    /// </summary>
    Task UpdateIdentitySettingsAsync(long identityId, System.Action<IdentitySettings> update);
    
    Task ResetIdentitySettingsAsync(long identityId);

    IdentitySettings GetIdentitySettings(Identity identity);
}
