/*
 * Child-process service contract that receives an environment configuration and answers
 * authentication and authorization requests. Setting the environment returns a string wrapper.
 */
using PowerShellUniversal.Platform;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface ISecurityService : IChildProcess
    {
        ValueTask<StringRequest> SetEnvironment(EnvironmentConfig environment);

        ValueTask<AuthenticateResponse> AuthenticateAsync(AuthenticateRequest authenticateRequest);

        ValueTask<AuthorizationResponse> AuthorizeAsync(AuthorizationRequest authorizationRequest);
    }
}
