using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using UniversalAutomation.Common.Interfaces;

namespace Universal.Server.Testing;

/// <summary>
/// The test runs as Invoke-PSUTest reaches them over gRPC (remotely, or from a job on the
/// integrated port): ITestService's calls with their results wrapped in Response. Running and
/// discovering tests is licensed, as in the admin console.
/// </summary>
[Service(typeof(ITestManagementService), ServiceLifetime.Transient, true)]
public class TestManagementService : ITestManagementService
{
    private readonly ITestService _testService;
    private readonly IDatabase _database;
    private readonly ILicenseService _licenseService;

    public TestManagementService(ITestService testService, IDatabase database, ILicenseService licenseService)
    {
        _testService = testService;
        _database = database;
        _licenseService = licenseService;
    }

    private void RequireLicense()
    {
        if (!_licenseService.IsLicensed()) throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
    }

    [Permission("automation.tests", "execute")]
    public Task DiscoverTestsAsync()
    {
        RequireLicense();
        return _testService.DiscoverTestsAsync();
    }

    [Permission("automation.tests", "execute")]
    public async Task<Response<TestRun>> StartTestAsync(TestRun testRun)
    {
        RequireLicense();
        return new Response<TestRun>(await _testService.StartTestAsync(testRun));
    }

    [Permission("automation.tests", "read")]
    public async Task<Response<TestSuite>> GetFullTestSuiteAsync(TestRun testRun) => new Response<TestSuite>(await _testService.GetFullTestSuiteAsync(testRun));

    [Permission("automation.tests", "read")]
    public async Task<Response<TestRun>> GetTestRunAsync(LongRequest id) => new Response<TestRun>(await _database.GetTable<TestRun>().GetAsync(id.Value));
}
