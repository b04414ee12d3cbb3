/*
 * Server-side test service that extends the gRPC contract. Unlike ITestManagementService, it
 * returns models directly rather than Response wrappers, and tag discovery can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal.Models.Testing;

namespace PowerShellUniversal.Interfaces;

public interface ITestService : ITestGrpcService
{
    Task<bool> IsTestRunnerInstalledAsync(string environment);
    Task DiscoverTestsAsync();
    Task<IReadOnlyList<TestFile>> DiscoverTestTagsAsync(CancellationToken cancellationToken = default);
    Task<TestRun> StartTestAsync(TestRun testSuite);
    Task<TestSuite> GetFullTestSuiteAsync(TestRun testRun);
}
