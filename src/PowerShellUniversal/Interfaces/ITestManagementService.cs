/*
 * Service contract for test runs. It discovers tests, starts a run, and fetches a run or its full
 * suite, each as a separately exposed operation.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Interfaces;

[ServiceContract]
public interface ITestManagementService
{
    [OperationContract]
    Task DiscoverTestsAsync();

    [OperationContract]
    Task<Response<TestRun>> StartTestAsync(TestRun testRun);

    [OperationContract]
    Task<Response<TestSuite>> GetFullTestSuiteAsync(TestRun testRun);

    [OperationContract]
    Task<Response<TestRun>> GetTestRunAsync(LongRequest id);
}
