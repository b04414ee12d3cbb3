/*
 * Service contract with one operation that executes a test run.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Interfaces
{
    [ServiceContract]
    public interface ITestExecutionService
    {
        [OperationContract]
        Task ExecuteTestAsync(TestRun testRun);
    }
}
