namespace UniversalLicensing;

/// <summary>
/// Describes the current status of a license.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Unlicensed is the first member, so it is the default value.
    /// </summary>
    Unlicensed,
    Licensed,
    Expired,
    ExpiringSoon,
    Trial
}
