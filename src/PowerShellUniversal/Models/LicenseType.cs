/*
 * License editions, numbered from PowerShellUniversalServer = 0 to PowerShellUniversalTrial = 4.
 */
namespace PowerShellUniversal.Models;

public enum LicenseType {
    PowerShellUniversalServer,
    PowerShellUniversalEnterprise,
    PowerShellUniversalSite,
    PowerShellUniversalGlobal,
    PowerShellUniversalTrial
}
