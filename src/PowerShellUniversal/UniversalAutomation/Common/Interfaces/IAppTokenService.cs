/*
 * Contract for app tokens: it tests a token string and returns the matching AppToken, loads stored
 * tokens, and adds, revokes or deletes a given token.
 */
using System.Diagnostics.CodeAnalysis;
using PowerShellUniversal;

namespace UniversalAutomation.Common.Interfaces
{
    public interface IAppTokenService
    {
        /// <summary>
        /// NotNullWhen(true) means appToken is non-null whenever this returns true.
        /// </summary>
        bool IsValid(string token, [NotNullWhen(true)] out AppToken appToken);

        void Load();

        AppToken Add(AppToken token);

        void Revoke(AppToken token);

        void Delete(AppToken token);
    }
}
