/*
 * Service contract with two operations: collect the results of a test run, and record agent
 * information.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Interfaces
{
    [ServiceContract]
    public interface ITestGrpcService
    {
        [OperationContract]
        Task CollectTestResultsAsync(TestRun testRun);

        [OperationContract]
        Task SetAgentInformationAsync(AgentInformation agentInformation);
    }
}
