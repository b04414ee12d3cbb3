/*
 * Service contract with one call that sets the modules list.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal;

[ServiceContract]
public interface IPublicModuleService
{
    ValueTask SetModules(Modules modules);
}
