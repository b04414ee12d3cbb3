/*
 * Contract for licensing: checks whether features, modules or the whole product are licensed,
 * manages stored License records, and handles trial and account license requests.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation.Common.Interfaces
{
    /// <summary>
    /// The product areas a license can cover, checked one at a time by IsLicensedFeature.
    /// </summary>
    public enum Feature
    {
        Api,
        Automation,
        Dashboard
    }

    public interface ILicenseService
    {
        bool IsLicensedFeature(Feature feature);

        bool IsLicensed();

        bool IsDeveloperLicense();

        Task RemoveAsync(long id);

        /// <summary>
        /// ignoreExisting is false unless the caller passes true; the stored License is returned.
        /// </summary>
        Task<License> Add(License license, bool ignoreExisting = false);

        Task<IEnumerable<License>> Get();

        bool IsModuleLicensed(Module module);

        Task<bool> CanRequestTrialLicenseAsync();

        Task RequestTrialLicenseAsync(string email);

        Task RequestAccountLicense();

        Task SetupAccountLicense(string license);

        LicenseState GetLicenseState();

        /// <summary>
        /// The force flag is required, so each caller decides explicitly whether to refresh the
        /// cache.
        /// </summary>
        Task CacheLicenses(bool force);
    }
}
