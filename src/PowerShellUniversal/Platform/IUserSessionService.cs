/*
 * Service contract, in the PowerShellUniversal namespace, that lists user sessions matching a
 * UserSessionRequest.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform;

[ServiceContract(Namespace = "PowerShellUniversal")]
public interface IUserSessionService
{
    Task<IEnumerable<UserSession>> GetAll(UserSessionRequest request);
}
