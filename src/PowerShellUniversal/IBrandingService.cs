/*
 * Service contract with one call that sets branding and returns no value.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IBrandingService
    {
        ValueTask SetBrandingAsync(Branding branding);
    }
}
