using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;

namespace Universal.Server.Testing;

/// <summary>
/// The test runs as Invoke-PSUTest reaches them over gRPC (remotely, or from a job on the
/// integrated port): ITestService's calls with their results wrapped in Response.
/// </summary>
[Service(typeof(ITestManagementService), ServiceLifetime.Transient, true)]
public class TestManagementService : ITestManagementService
{
    private readonly ITestService _testService;
    private readonly IDatabase _database;

    public TestManagementService(ITestService testService, IDatabase database)
    {
        _testService = testService;
        _database = database;
    }

    [Permission("automation.tests", "execute")]
    public Task DiscoverTestsAsync() => _testService.DiscoverTestsAsync();

    [Permission("automation.tests", "execute")]
    public async Task<Response<TestRun>> StartTestAsync(TestRun testRun) => new Response<TestRun>(await _testService.StartTestAsync(testRun));

    [Permission("automation.tests", "read")]
    public async Task<Response<TestSuite>> GetFullTestSuiteAsync(TestRun testRun) => new Response<TestSuite>(await _testService.GetFullTestSuiteAsync(testRun));

    [Permission("automation.tests", "read")]
    public async Task<Response<TestRun>> GetTestRunAsync(LongRequest id) => new Response<TestRun>(await _database.GetTable<TestRun>().GetAsync(id.Value));
}
