/*
 * Single async call that reports a new page size for a named identity.
 */
using System.Management.Automation;
using System.Threading.Tasks;
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface IUserSettingsService
    {
        Task PageSizeChangedAsync(string identityName, int pageSize);
    }
}
