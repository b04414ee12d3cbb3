/*
 * Public contract that imports secrets and returns them as a list of Variable values.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [ServiceContract]
    public interface IPublicSecretManagerService
    {
        ValueTask<List<Variable>> ImportSecrets();
    }
}
