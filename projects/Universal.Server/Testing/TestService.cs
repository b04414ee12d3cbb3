using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace Universal.Server.Testing;

/// <summary>
/// The server's side of Pester test runs. A run (from the admin console's StartTestingRun through
/// the job queue, or Invoke-PSUTest) is stored, then executed by a child host in --test mode: the
/// server serves ITestGrpcService on a loopback port it passes as --testPort, the host reports its
/// own port through SetAgentInformationAsync and is sent the run (ITestExecutionService); the host
/// runs Pester and reports the outcome through CollectTestResultsAsync, which stores the counts on
/// the run and its suites and test cases in their tables. Tag discovery runs Pester in process.
/// </summary>
[PowerShellUniversal.Service(typeof(ITestService), ServiceLifetime.Singleton)]
public class TestService : ITestService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<TestService> _logger;

    public TestService(IServiceProvider services, ILogger<TestService> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>How long the host has to call back with its port.</summary>
    public static TimeSpan HandshakeTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public Task<bool> IsTestRunnerInstalledAsync(string environment)
    {
        return Task.FromResult(File.Exists(host.TestExecutionService.GetBundledPesterManifestPath(JobProcessManager.ServerPath)));
    }

    public async Task DiscoverTestsAsync()
    {
        using var scope = _services.CreateScope();
        var script = scope.ServiceProvider.GetServices<IConfigurationScript>().First(m => m.Type == typeof(TestFile));
        await script.ReadAsync(new SyncContext { RootPath = scope.ServiceProvider.GetRequiredService<IConfigurationService>().RepositoryDirectory });
    }

    /// <summary>
    /// The tags of every stored test file, read by Pester's discovery; the tags are stored with the files.
    /// </summary>
    public async Task<IReadOnlyList<TestFile>> DiscoverTestTagsAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var files = (await database.GetTable<TestFile>().GetAsync()).ToList();
        if (files.Count == 0)
            return files;

        var execution = new host.TestExecutionService(this, scope.ServiceProvider.GetRequiredService<Universal.Server.Services.IEnvironmentService>(),
            scope.ServiceProvider.GetRequiredService<IClient>(), scope.ServiceProvider.GetRequiredService<IConfigurationService>(), new Universal.Agent.HostLogger(_logger));
        await execution.DiscoverTestTagsAsync(files, cancellationToken);
        foreach (var file in files)
            await database.GetTable<TestFile>().UpdateAsync(file.Id, m => m.Tags = file.Tags);
        return files;
    }

    /// <summary>
    /// Stores the run (Running, in the default environment when it names none) and starts its host;
    /// returns once the host has the run. A host that can't be started or sent the run leaves the
    /// run Failed with the reason.
    /// </summary>
    public async Task<TestRun> StartTestAsync(TestRun testRun)
    {
        using var scope = _services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        if (string.IsNullOrWhiteSpace(testRun.Environment))
            testRun.Environment = database.GetTable<Settings>().FirstOrDefault()?.DefaultEnvironment ?? ExecutionEnvironment.Integrated;
        testRun.Status = TestResultStatus.Running;
        testRun.StartTime = DateTime.UtcNow;
        if (testRun.Id == 0)
            await database.InsertAsync(testRun);
        else
            await database.GetTable<TestRun>().UpdateAsync(testRun.Id, m => { m.Environment = testRun.Environment; m.Status = testRun.Status; m.StartTime = testRun.StartTime; });

        var process = new TestHostProcess(this, _services, _logger);
        try
        {
            await process.StartAsync(testRun);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Test run {Id} could not be started.", testRun.Id);
            await process.StopAsync();
            await CollectTestResultsAsync(new TestRun { Id = testRun.Id, Status = TestResultStatus.Failed, EndTime = DateTime.UtcNow, Error = ex.Message });
            testRun.Status = TestResultStatus.Failed;
            testRun.Error = ex.Message;
        }

        return testRun;
    }

    /// <summary>
    /// The run's outcome from its host: status, counts, end time and error go on the stored run (its
    /// path, filters and start stay as stored); the suites and their test cases are stored under the run.
    /// </summary>
    public async Task CollectTestResultsAsync(TestRun testRun)
    {
        using var scope = _services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        long? suiteId = null;
        if (testRun.TestSuite != null)
        {
            SetRunId(testRun.TestSuite, testRun.Id);
            suiteId = (await database.InsertAsync(testRun.TestSuite)).Id;
        }

        await database.GetTable<TestRun>().UpdateAsync(testRun.Id, m =>
        {
            m.Status = testRun.Status;
            m.EndTime = testRun.EndTime == default ? DateTime.UtcNow : testRun.EndTime;
            m.Total = testRun.Total;
            m.ErrorCount = testRun.ErrorCount;
            m.FailureCount = testRun.FailureCount;
            m.SkippedCount = testRun.SkippedCount;
            m.IgnoredCount = testRun.IgnoredCount;
            m.NotRunCount = testRun.NotRunCount;
            m.InvalidCount = testRun.InvalidCount;
            m.Error = testRun.Error;
            m.TestSuiteId = suiteId ?? m.TestSuiteId;
        });
    }

    private static void SetRunId(TestSuite suite, long runId)
    {
        suite.TestRunId = runId;
        foreach (var child in suite.ChildSuites ?? new List<TestSuite>())
            SetRunId(child, runId);
    }

    /// <summary>Answered by the host's own link (TestHostProcess); the server has no host port to record.</summary>
    public Task SetAgentInformationAsync(AgentInformation agentInformation) => Task.CompletedTask;

    /// <summary>
    /// The run's top suite with its child suites and their test cases, or null when the run stored none.
    /// </summary>
    public async Task<TestSuite> GetFullTestSuiteAsync(TestRun testRun)
    {
        using var scope = _services.CreateScope();
        var suites = (await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TestSuite>().GetAsync()).Where(m => m.TestRunId == testRun.Id).ToList();
        foreach (var suite in suites)
        {
            suite.ParentSuite = null;
            suite.ChildSuites = suites.Where(m => m.ParentSuiteId == suite.Id).ToList();
            suite.TestCases ??= new List<TestCase>();
        }

        return suites.FirstOrDefault(m => m.Id == testRun.TestSuiteId) ?? suites.FirstOrDefault(m => m.ParentSuiteId == null);
    }

    /// <summary>
    /// One run's host: the loopback ITestGrpcService it calls back on, the process, and the link to
    /// its ITestExecutionService. Everything is stopped once the results arrive or the host exits.
    /// </summary>
    private sealed class TestHostProcess : ITestGrpcService
    {
        private readonly TestService _owner;
        private readonly IServiceProvider _services;
        private readonly ILogger _logger;
        private readonly TaskCompletionSource<int> _agentPort = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _collected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Grpc.Core.Server _server;
        private GrpcChannel _channel;
        private ChildProcess _process;

        public TestHostProcess(TestService owner, IServiceProvider services, ILogger logger)
        {
            _owner = owner;
            _services = services;
            _logger = logger;
        }

        public async Task StartAsync(TestRun request)
        {
            var binder = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
            _server = new Grpc.Core.Server(new[] { new ChannelOption("grpc.max_receive_message_length", -1), new ChannelOption("grpc.max_send_message_length", -1) })
            {
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
            };
            _server.Services.AddCodeFirst<ITestGrpcService>(this, binder);
            _server.Start();

            var processManager = _services.GetRequiredService<IJobProcessManager>();
            _process = processManager.StartTestRun(request, _server.Ports.First().BoundPort);
            var exited = processManager.WaitForExitAsync(_process, CancellationToken.None);
            if (await Task.WhenAny(_agentPort.Task, exited, Task.Delay(HandshakeTimeout)) != _agentPort.Task)
                throw new InvalidOperationException(exited.IsCompleted ? "The test host exited before it started." : "The test host did not call back in time.");

            _channel = GrpcChannel.ForAddress($"http://localhost:{_agentPort.Task.Result}", new GrpcChannelOptions
            {
                MaxReceiveMessageSize = null,
                MaxSendMessageSize = null,
                HttpHandler = new HttpClientHandler { UseProxy = false }
            });
            await _channel.CreateGrpcService<ITestExecutionService>(binder).ExecuteTestAsync(request);

            // The host ends on its own after reporting; a host that dies first leaves the run Failed.
            _ = Task.Run(async () =>
            {
                await Task.WhenAny(_collected.Task, exited);
                if (!_collected.Task.IsCompleted)
                    await _owner.CollectTestResultsAsync(new TestRun { Id = request.Id, Status = TestResultStatus.Failed, EndTime = DateTime.UtcNow, Error = "The test host exited before it reported the results." });
                await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(10)));
                await StopAsync();
            });
        }

        public async Task StopAsync()
        {
            try
            {
                var processManager = _services.GetRequiredService<IJobProcessManager>();
                if (_process != null && !processManager.HasExited(_process))
                    processManager.Kill(_process);
                _channel?.Dispose();
                if (_server != null)
                    await _server.KillAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "The test host did not stop cleanly.");
            }
        }

        public async Task CollectTestResultsAsync(TestRun testRun)
        {
            await _owner.CollectTestResultsAsync(testRun);
            _collected.TrySetResult();
        }

        public Task SetAgentInformationAsync(AgentInformation agentInformation)
        {
            _agentPort.TrySetResult(agentInformation.Port);
            return Task.CompletedTask;
        }
    }
}
