/*
 * Runs Pester tests in a PowerShell runspace built from an execution environment's configuration
 * and sends the parsed results back over gRPC. StartServer hosts this instance as a code-first
 * gRPC service on a free localhost port, connects back to the test service and reports that port;
 * the dependency-injection constructor instead takes ready-made services. ExecuteTestAsync stores
 * the run, starts ExecuteTestCoreAsync without awaiting it and completes a signal that WaitForTest
 * is waiting on; WaitForTest then waits for the run under an outer safety timeout and shuts the
 * server down. Test runs and tag discovery both build their session through
 * CreateInitialSessionStateAsync and run through InvokeWithTimeoutAsync, whose shared timed-out
 * flag decides how they dispose. Pester writes NUnit XML to a temp file, which is parsed into a
 * tree of TestSuite and TestCase objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using UniversalAutomation.Host;
using Universal.Server.Services;
using UniversalDashboard.Execution;
using UniversalDashboard.Services;
using ServiceAttribute = PowerShellUniversal.ServiceAttribute;

namespace host
{
    /// <summary>
    /// Registered as transient, so the signal, current run and timeout flag below belong to one
    /// resolved instance.
    /// </summary>
    [Authorize]
    [Service(typeof(ITestExecutionService), ServiceLifetime.Transient, true)]
    public class TestExecutionService : ITestExecutionService
    {
        /// <summary>
        /// Both scripts below start with this text: it dot-sources each path in
        /// $PSUTestStartupScripts into the script scope, then imports the bundled Pester manifest
        /// only if no Pester module is loaded yet. A startup script that imports its own Pester
        /// therefore takes precedence, and -ErrorAction Stop turns a missing manifest into a
        /// terminating error.
        /// </summary>
        private const string PesterInitializationScript = """
foreach ($startupScript in $PSUTestStartupScripts) {
    . $startupScript
}

if (-not (Get-Module -Name Pester)) {
    Import-Module -Name $PSUBundledPesterManifest -ErrorAction Stop
}
""";

        /// <summary>
        /// Set only by the private gRPC-hosting constructor; WaitForTest shuts it down when it is
        /// not null.
        /// </summary>
        private readonly Server? _server;
        /// <summary>
        /// Client channel to the test service on testServicePort, used by the _testService proxy.
        /// </summary>
        private readonly Channel? _channel;
        /// <summary>
        /// Receives results through CollectTestResultsAsync; when null, ExecuteTestCoreAsync logs
        /// and returns, and the safety-timeout path reports nothing.
        /// </summary>
        private readonly ITestGrpcService? _testService;
        /// <summary>
        /// Set only by the dependency-injection constructor; when null,
        /// CreateInitialSessionStateAsync asks _universalClient for the environment config instead.
        /// </summary>
        private readonly IEnvironmentService? _environmentService;
        private readonly IClient? _universalClient;
        private readonly IHostLogger? _logger;
        /// <summary>
        /// Completed by ExecuteTestAsync; RunContinuationsAsynchronously stops WaitForTest's
        /// continuation from running inline on the thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _testStartedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Base for resolving relative test paths and for shortening suite names; null on the
        /// gRPC-hosting path.
        /// </summary>
        private readonly string? _repositoryDirectory;
        /// <summary>
        /// The ExecuteTestCoreAsync task started by ExecuteTestAsync and awaited by WaitForTest.
        /// </summary>
        private Task? _testTask;
        /// <summary>
        /// Kept so PersistSafetyTimeoutFailureAsync can report a failure carrying the run's
        /// identity.
        /// </summary>
        private TestRun? _currentTestRun;
        /// <summary>
        /// Set by InvokeWithTimeoutAsync on timeout or cancellation and never reset; once true,
        /// both callers hand disposal to background tasks instead of waiting on it.
        /// </summary>
        private bool _executionTimedOut;

        /// <summary>
        /// Per-invocation limit applied in InvokeWithTimeoutAsync; WaitForTest adds one minute to
        /// it for its outer wait. Static, so one value applies to all instances.
        /// </summary>
        public static TimeSpan ExecutionTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Maximum time the host waits for the first test execution request before exiting.
        /// </summary>
        public static TimeSpan TestRequestArrivalTimeout { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Leaves every service null; the other constructors chain to it.
        /// </summary>
        public TestExecutionService()
        {
        }

        public TestExecutionService(ITestService testService, IEnvironmentService environmentService, IClient universalClient, IConfigurationService configurationService, IHostLogger logger) : this()
        {
            _testService = testService;
            _environmentService = environmentService;
            _universalClient = universalClient;
            // Only the repository directory is taken from the configuration service.
            _repositoryDirectory = configurationService.RepositoryDirectory;
            _logger = logger;
        }

        /// <summary>
        /// Hosts this instance as a gRPC endpoint and connects back to the test service; reached
        /// only through StartServer.
        /// </summary>
        private TestExecutionService(int testServicePort, int universalPort, IHostLogger logger) : this()
        {
            _logger = logger;
            // A limit of -1 lifts the gRPC message size cap for both receiving and sending.
            _server = new Server(new[]
            {
                new ChannelOption("grpc.max_receive_message_length", -1),
                new ChannelOption("grpc.max_send_message_length", -1)
            })
            {
                // Port 0 lets the OS choose a free port; the real port is read from BoundPort
                // after Start.
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
            };

            // The same client factory, with its custom binder, is used both to bind this service
            // and to build the test service proxy.
            var clientFactory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
            // Binds this very instance, so incoming ExecuteTestAsync calls write to this object's
            // fields and complete its signal.
            _server.Services.AddCodeFirst<ITestExecutionService>(this, clientFactory);
            // The server must be started before BoundPort is read below.
            _server.Start();

            _channel = new Channel($"localhost:{testServicePort}", ChannelCredentials.Insecure, new[]
            {
                new ChannelOption("grpc.enable_http_proxy", 0), // Disable HTTP proxying for gRPC channels.
                new ChannelOption("grpc.max_receive_message_length", -1),
                new ChannelOption("grpc.max_send_message_length", -1)
            });

            // Proxy through which runs are reported back via CollectTestResultsAsync.
            _testService = GrpcClientFactory.CreateGrpcService<ITestGrpcService>(_channel, clientFactory);
            _universalClient = GrpcUniversalClient.GetClient(universalPort);

            // Tells the test service which port to call back on. The constructor cannot await, so
            // it blocks until the call returns, and a failure propagates out of StartServer.
            _testService.SetAgentInformationAsync(new AgentInformation
            {
                Port = _server.Ports.First().BoundPort
            }).GetAwaiter().GetResult();
            _logger.LogInformation("Started test execution service on port {0}", _server.Ports.First().BoundPort);
        }

        /// <summary>
        /// Returns an instance that is already listening and registered; the caller is expected to
        /// await WaitForTest on it.
        /// </summary>
        public static TestExecutionService StartServer(int testServicePort, int universalPort, IHostLogger logger)
        {
            return new TestExecutionService(testServicePort, universalPort, logger);
        }

        /// <summary>
        /// Builds the manifest path under the server directory; for example serverPath "/opt/psu"
        /// gives "/opt/psu/Modules/Pester/5.7.1/Pester.psd1" on Linux.
        /// </summary>
        public static string GetBundledPesterManifestPath(string serverPath)
        {
            return Path.Combine(serverPath, "Modules", "Pester", "5.7.1", "Pester.psd1");
        }

        /// <summary>
        /// Waits up to TestRequestArrivalTimeout for ExecuteTestAsync, then up to ExecutionTimeout
        /// plus one minute for the run, and in every case shuts the gRPC server down last.
        /// </summary>
        public async Task WaitForTest()
        {
            _logger?.LogInformation("Waiting for test to execute.");
            var receivedTestRequest = await Task.WhenAny(_testStartedSignal.Task, Task.Delay(TestRequestArrivalTimeout));
            // With no request in time, it only logs and goes straight to shutdown.
            if (receivedTestRequest != _testStartedSignal.Task)
            {
                _logger?.LogError("Did not receive a test execution request within {0}. Exiting.", TestRequestArrivalTimeout);
            }
            else if (_testTask != null)
            {
                // With the default 10-minute ExecutionTimeout this waits 11 minutes, leaving
                // InvokeWithTimeoutAsync's own timeout and the failure report in
                // ExecuteTestCoreAsync a minute to finish first.
                var safetyTimeoutTask = Task.Delay(ExecutionTimeout + TimeSpan.FromMinutes(1));
                if (await Task.WhenAny(_testTask, safetyTimeoutTask) == safetyTimeoutTask)
                {
                    _logger?.LogError("Test execution did not complete within the expected time. Persisting a failed result and exiting.");
                    // Reached only while the test task is still pending past the margin; that task
                    // is abandoned, not awaited.
                    await PersistSafetyTimeoutFailureAsync();
                }
                else
                {
                    // Awaiting again rethrows anything that escaped ExecuteTestCoreAsync, such as
                    // a failing CollectTestResultsAsync inside its catch block.
                    await _testTask;
                }
            }

            // Null on the dependency-injection path, where nothing was hosted.
            if (_server != null)
            {
                await _server.ShutdownAsync();
            }
        }

        /// <summary>
        /// Persists a terminal failure if an opaque PowerShell/TPL operation still pins the test task after the
        /// execution window plus safety margin. Bounded by an inner persist timeout so the host can always exit.
        /// </summary>
        private async Task PersistSafetyTimeoutFailureAsync()
        {
            // Without a service to report to or a stored run there is nothing to persist.
            if (_testService == null || _currentTestRun == null)
            {
                return;
            }

            var endTime = DateTime.UtcNow;
            // A new object is built rather than reusing _currentTestRun, because the still-running
            // ExecuteTestCoreAsync holds and may change that instance. A run that never got a
            // start time is given the end time, which makes its duration zero.
            var testRun = new TestRun
            {
                Id = _currentTestRun.Id,
                Path = _currentTestRun.Path,
                Environment = _currentTestRun.Environment,
                Computer = _currentTestRun.Computer,
                Credential = _currentTestRun.Credential,
                StartTime = _currentTestRun.StartTime == default ? endTime : _currentTestRun.StartTime,
                EndTime = endTime,
                Status = TestResultStatus.Failed,
                Error = $"Test execution did not complete within {ExecutionTimeout} and could not be stopped cooperatively."
            };

            try
            {
                // The report is capped at 15 seconds, so a stalled service cannot keep the host
                // from exiting.
                var persistTask = _testService.CollectTestResultsAsync(testRun);
                var persistTimeoutTask = Task.Delay(TimeSpan.FromSeconds(15));
                if (await Task.WhenAny(persistTask, persistTimeoutTask) == persistTask)
                {
                    // Awaiting the finished task surfaces its exception to the catch below.
                    await persistTask;
                }
                else
                {
                    _logger?.LogError("Timed out attempting to persist the safety timeout failure for the test run.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to persist the safety timeout failure for the test run.");
            }
        }

        /// <summary>
        /// Returns at once; the run continues in _testTask, which WaitForTest observes. Both fields
        /// are set before the signal so WaitForTest sees a non-null _testTask when it wakes. A
        /// second call replaces both fields and starts another run, while TrySetResult then has no
        /// effect.
        /// </summary>
        [Permission("automation.tests", "execute")]
        public Task ExecuteTestAsync(TestRun testRun)
        {
            _currentTestRun = testRun;
            _testTask = ExecuteTestCoreAsync(testRun);
            _testStartedSignal.TrySetResult(true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs Pester discovery without executing tests and fills each TestFile's Tags in place;
        /// it always uses the environment named "Integrated".
        /// </summary>
        public async Task DiscoverTestTagsAsync(IReadOnlyList<TestFile> testFiles, CancellationToken cancellationToken = default)
        {
            var iss = await CreateInitialSessionStateAsync(new TestRun { Environment = "Integrated" });
            var host = new UDHost(new HostState(new PSUExecutionContext(_universalClient, null, null))
            {
                DisableInteractiveHost = true
            });
            // The runspace is created here but opened inside InvokeWithTimeoutAsync's worker, so a
            // slow open counts against the timeout.
            var runspace = RunspaceFactory.CreateRunspace(host, iss);
            PowerShell? powerShell = null;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                powerShell = PowerShell.Create();
                // SkipRun makes Pester discover containers without running tests. Tags are
                // gathered recursively from each block, its tests and its child blocks, blanks are
                // dropped and duplicates removed. Each container is mapped back to a TestFile by
                // its index in $resolvedTestPaths, so $TestFiles and $TestFilePaths must share the
                // same order. WildcardPattern.Escape keeps characters such as brackets in file
                // names from being read as wildcards. Any container error or unknown file throws.
                powerShell.AddScript(PesterInitializationScript + Environment.NewLine + @"$ErrorActionPreference = 'Stop'
if (-not (Get-Command Pester\New-PesterConfiguration -ListImported -ErrorAction SilentlyContinue)) {
    throw 'Pester 5 or later is required to discover test tags. Configure a supported Pester version in the Integrated environment.'
}

function Get-DiscoveredTags($Block) {
    $Block.Tag
    foreach ($test in $Block.Tests) {
        $test.Tag
    }
    foreach ($child in $Block.Blocks) {
        Get-DiscoveredTags $child
    }
}

$resolvedTestPaths = @($TestFilePaths | ForEach-Object { (Get-Item -LiteralPath $_).FullName })
$config = Pester\New-PesterConfiguration
$config.Run.Container = @($resolvedTestPaths | ForEach-Object {
    Pester\New-PesterContainer -Path ([System.Management.Automation.WildcardPattern]::Escape($_))
})
$config.Run.SkipRun = $true
$config.Run.PassThru = $true
$config.Output.Verbosity = 'None'
$result = Pester\Invoke-Pester -Configuration $config

foreach ($container in $result.Containers) {
    if ($container.ErrorRecord.Count -gt 0) {
        throw ""Pester discovery failed for '$($container.Item)': $($container.ErrorRecord -join [Environment]::NewLine)""
    }

    $index = [Array]::IndexOf($resolvedTestPaths, $container.Item.FullName)
    if ($index -lt 0) {
        throw ""Pester returned an unexpected test file '$($container.Item)'.""
    }

    $TestFiles[$index].Tags.Clear()
    @(Get-DiscoveredTags $container | Where-Object { -not [string]::IsNullOrWhiteSpace($_) } |
        Sort-Object -Unique) | ForEach-Object { $TestFiles[$index].Tags.Add([string]$_) }
}");

                // The repository directory is passed only as the label in the timeout log.
                // Variables are set after Open because SessionStateProxy needs an open runspace.
                // The TestFile objects themselves are passed in, so the script's Tags.Clear and
                // Tags.Add change the caller's list.
                await InvokeWithTimeoutAsync(powerShell, _repositoryDirectory!, cancellationToken, initialize: () =>
                {
                    runspace.Open();
                    powerShell.Runspace = runspace;
                    runspace.SessionStateProxy.SetVariable("TestFiles", testFiles.ToArray());
                    // Relative paths are resolved against the repository directory before Pester
                    // sees them.
                    runspace.SessionStateProxy.SetVariable("TestFilePaths", testFiles.Select(file => GetExecutionPath(file.Path)).ToArray());
                }).ConfigureAwait(false);

                // Non-terminating errors leave the Invoke call without throwing, so they are
                // turned into an exception here.
                if (powerShell.HadErrors)
                {
                    throw new InvalidOperationException(string.Join(Environment.NewLine, powerShell.Streams.Error));
                }
            }
            finally
            {
                // The flag is per instance, so any earlier timeout on this object also sends this
                // cleanup to the background.
                if (_executionTimedOut)
                {
                    DisposeInBackground(powerShell, runspace);
                }
                else
                {
                    powerShell?.Dispose();
                    runspace.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs one test run from start to finish and always tries to report it: parsed results on
        /// success, or a Failed run carrying the exception message.
        /// </summary>
        private async Task ExecuteTestCoreAsync(TestRun testRun)
        {
            if (_testService == null)
            {
                _logger?.LogError("Test service is not initialized.");
                return;
            }

            // A random temp file name keeps concurrent runs from sharing a result path; the
            // finally block deletes it.
            var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
            _logger?.LogInformation("Executing test run: " + testRun.Path + ". Results in " + tempFile);
            testRun.StartTime = DateTime.UtcNow;
            Runspace? runspace = null;
            PowerShell? powerShell = null;

            try
            {
                var iss = await CreateInitialSessionStateAsync(testRun);
                var host = new UDHost(new HostState(new PSUExecutionContext(_universalClient, null, null))
                {
                    DisableInteractiveHost = true
                });
                runspace = RunspaceFactory.CreateRunspace(host, iss);
                // Names the runspace after this class.
                runspace.Name = nameof(TestExecutionService);
                powerShell = PowerShell.Create();
                // Path rules: a directory is searched recursively for *.tests.ps1 and *.test.ps1;
                // a path containing * or ? is expanded with Get-ChildItem; an existing file is
                // resolved to its full path; anything else is passed through for Pester to report.
                // With New-PesterConfiguration available, a configuration object is used;
                // otherwise legacy parameters are used, and each filter is added only if
                // Invoke-Pester accepts that parameter. Filters are applied only when non-empty.
                powerShell.AddScript(PesterInitializationScript + Environment.NewLine + @"$invokePesterCommand = Get-Command Pester\Invoke-Pester -ListImported -ErrorAction Stop

$resolvedTestPaths = @()
if (Test-Path -LiteralPath $TestRunPath -PathType Container) {
    $resolvedTestPaths = @(Get-ChildItem -LiteralPath $TestRunPath -File -Recurse -Include '*.tests.ps1', '*.test.ps1' | Select-Object -ExpandProperty FullName)
}
elseif ($TestRunPath -like '*[*?]*') {
    $resolvedTestPaths = @(Get-ChildItem -Path $TestRunPath -File -ErrorAction SilentlyContinue | Select-Object -ExpandProperty FullName)
}
elseif (Test-Path -LiteralPath $TestRunPath -PathType Leaf) {
    $resolvedTestPaths = @((Resolve-Path -LiteralPath $TestRunPath).Path)
}
else {
    $resolvedTestPaths = @($TestRunPath)
}

if (-not $resolvedTestPaths -or $resolvedTestPaths.Count -eq 0) {
    throw ""No test files were found for path '$TestRunPath'.""
}

if (Get-Command Pester\New-PesterConfiguration -ListImported -ErrorAction SilentlyContinue) {
    $pesterConfig = Pester\New-PesterConfiguration
    if (Get-Command Pester\New-PesterContainer -ListImported -ErrorAction SilentlyContinue) {
        $pesterConfig.Run.Container = @($resolvedTestPaths | ForEach-Object {
            Pester\New-PesterContainer -Path ([System.Management.Automation.WildcardPattern]::Escape($_))
        })
    }
    else {
        $pesterConfig.Run.Path = @($resolvedTestPaths)
    }
    $pesterConfig.TestResult.Enabled = $true
    $pesterConfig.TestResult.OutputFormat = 'NUnitXml'
    $pesterConfig.TestResult.OutputPath = $TestResultPath

    if ($TagFilter -and $TagFilter.Count -gt 0) {
        $pesterConfig.Filter.Tag = $TagFilter
    }

    if ($ExcludeTagFilter -and $ExcludeTagFilter.Count -gt 0) {
        $pesterConfig.Filter.ExcludeTag = $ExcludeTagFilter
    }

    if ($FullNameFilter -and $FullNameFilter.Count -gt 0) {
        $pesterConfig.Filter.FullName = $FullNameFilter
    }

    Pester\Invoke-Pester -Configuration $pesterConfig -ErrorAction Stop | Out-Null
}
else {
    $pesterParams = @{
        Script = $resolvedTestPaths
        OutputFormat = 'NUnitXml'
        OutputFile = $TestResultPath
        ErrorAction = 'Stop'
    }

    if ($TagFilter -and $TagFilter.Count -gt 0 -and $invokePesterCommand.Parameters.ContainsKey('TagFilter')) {
        $pesterParams.TagFilter = $TagFilter
    }

    if ($ExcludeTagFilter -and $ExcludeTagFilter.Count -gt 0 -and $invokePesterCommand.Parameters.ContainsKey('ExcludeTagFilter')) {
        $pesterParams.ExcludeTagFilter = $ExcludeTagFilter
    }

    if ($FullNameFilter -and $FullNameFilter.Count -gt 0 -and $invokePesterCommand.Parameters.ContainsKey('TestName')) {
        $pesterParams.TestName = $FullNameFilter
    }

    Pester\Invoke-Pester @pesterParams | Out-Null
}");

                // The test path is used only as the label in the timeout log.
                var invocationOutput = await InvokeWithTimeoutAsync(powerShell, testRun.Path, initialize: () =>
                {
                    runspace.Open();
                    powerShell.Runspace = runspace;
                    runspace.SessionStateProxy.SetVariable("TestRunPath", GetExecutionPath(testRun.Path));
                    runspace.SessionStateProxy.SetVariable("TestResultPath", tempFile);
                    // Filters may be null; the script's "-and" checks then leave them unset.
                    runspace.SessionStateProxy.SetVariable("TagFilter", testRun.TagFilter);
                    runspace.SessionStateProxy.SetVariable("ExcludeTagFilter", testRun.ExcludeTagFilter);
                    runspace.SessionStateProxy.SetVariable("FullNameFilter", testRun.FullNameFilter);
                });
                // Diagnostics are taken now so they can be attached if the result file turns out
                // to be missing.
                var diagnostics = BuildDiagnostics(invocationOutput, powerShell);
                if (powerShell.HadErrors && powerShell.Streams.Error.Count > 0)
                {
                    var powerShellError = string.Join(
                        Environment.NewLine,
                        powerShell.Streams.Error.Select(error =>
                        {
                            // Uses the exception message, falls back to the record's text when
                            // that is blank, and appends the script stack trace when there is one.
                            var message = error.Exception?.Message;
                            if (string.IsNullOrWhiteSpace(message))
                            {
                                message = error.ToString();
                            }

                            var stackTrace = string.IsNullOrWhiteSpace(error.ScriptStackTrace)
                                ? string.Empty
                                : Environment.NewLine + error.ScriptStackTrace;
                            return message + stackTrace;
                        })
                    );
                    // Keeps the failure message meaningful when every error record rendered as
                    // blank.
                    if (string.IsNullOrWhiteSpace(powerShellError))
                    {
                        powerShellError = $"Unknown PowerShell error. ErrorCount={powerShell.Streams.Error.Count}.";
                    }

                    // Thrown to the catch below, which reports the run as Failed with this
                    // message.
                    throw new InvalidOperationException($"Pester execution failed: {powerShellError}");
                }

                // Fills in counts, suites and end time on the same run object that is then
                // reported.
                testRun = ProcessTestResultFile(testRun, tempFile, diagnostics);

                _logger?.LogInformation("Sending test results to Universal.");
                await _testService.CollectTestResultsAsync(testRun);
            }
            catch (Exception ex)
            {
                // Timeouts, Pester errors, a missing or malformed XML file and a failed report all
                // end here. If this second CollectTestResultsAsync throws too, the exception
                // escapes into _testTask.
                _logger?.LogError(ex, "Error executing test run.");
                testRun.Error = ex.Message;
                testRun.Status = TestResultStatus.Failed;
                testRun.EndTime = DateTime.UtcNow;
                await _testService.CollectTestResultsAsync(testRun);
            }
            finally
            {
                // The temp file is removed whether or not the run succeeded.
                if (File.Exists(tempFile))
                {
                    _logger?.LogInformation("Deleting temp file: " + tempFile);
                    File.Delete(tempFile);
                }
                _logger?.LogInformation("Test run complete.");
                if (_executionTimedOut)
                {
                    DisposeInBackground(powerShell, runspace);
                }
                else
                {
                    powerShell?.Dispose();
                    runspace?.Dispose();
                }
            }
        }

        /// <summary>
        /// Fire-and-forget disposal; each Dispose has its own try block, so the runspace is still
        /// disposed if disposing the pipeline throws.
        /// </summary>
        private void DisposeInBackground(PowerShell? powerShell, Runspace? runspace)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    powerShell?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to dispose the timed out test run's PowerShell pipeline.");
                }

                try
                {
                    runspace?.Dispose();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to dispose the timed out test run's runspace.");
                }
            });
        }

        /// <summary>
        /// Runs initialize and Invoke on a thread-pool thread and races them against an
        /// ExecutionTimeout delay tied to the caller's token. It returns the pipeline output,
        /// throws TimeoutException on timeout, or throws OperationCanceledException when the caller
        /// cancels.
        /// </summary>
        private async Task<Collection<PSObject>> InvokeWithTimeoutAsync(PowerShell powerShell, string testPath, CancellationToken cancellationToken = default, Action? initialize = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The linked source lets this method stop the delay once Invoke finishes, and lets the
            // caller's cancellation end the delay early.
            var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var operationToken = operationCancellation.Token;
            var openAndInvoke = Task.Run(() =>
            {
                // Checked before and after initialize so a cancelled operation does not go on to
                // Invoke after opening the runspace.
                operationToken.ThrowIfCancellationRequested();
                initialize?.Invoke();
                operationToken.ThrowIfCancellationRequested();
                return powerShell.Invoke();
            });

            try
            {
                // Caller cancellation completes the delay as cancelled, so it also wins the race
                // and takes the timeout branch.
                var invokeCompletedTask = await Task.WhenAny(openAndInvoke, Task.Delay(ExecutionTimeout, operationToken)).ConfigureAwait(false);
                if (invokeCompletedTask != openAndInvoke)
                {
                    // Tells both callers to dispose in the background, since the worker may still
                    // be inside Invoke.
                    _executionTimedOut = true;
                    // Stops the worker from starting Invoke if it is still in initialize.
                    operationCancellation.Cancel();
                    _logger?.LogError("Test operation {0} timed out or was canceled. Requesting a stop.", testPath);
                    // PowerShell.Stop blocks until the pipeline halts, so it is called on another
                    // thread; only InvalidOperationException and RuntimeException are caught and
                    // logged.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            powerShell.Stop();
                        }
                        catch (Exception exception) when (exception is InvalidOperationException or RuntimeException)
                        {
                            _logger?.LogError(exception, "Failed to stop the interrupted test operation.");
                        }
                    });

                    // Caller cancellation is reported as OperationCanceledException rather than as
                    // a timeout.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException($"Test execution timed out after {ExecutionTimeout}.");
                }

                // Rethrows any exception from initialize or Invoke.
                return await openAndInvoke.ConfigureAwait(false);
            }
            finally
            {
                // Cancelling here ends the pending delay timer after a normal finish.
                operationCancellation.Cancel();
                // Disposal waits until the worker ends because the worker still reads
                // operationToken; reading task.Exception marks any fault as observed.
                openAndInvoke.ContinueWith(task =>
                {
                    _ = task.Exception;
                    operationCancellation.Dispose();
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Builds the runspace's initial state from the named environment's config and adds the
        /// variables both scripts rely on; it throws when the name is blank or no config can be
        /// loaded.
        /// </summary>
        private async Task<InitialSessionState> CreateInitialSessionStateAsync(TestRun testRun)
        {
            var environmentName = testRun.Environment;
            if (string.IsNullOrWhiteSpace(environmentName))
            {
                throw new InvalidOperationException("A test execution environment is required.");
            }

            var environment = await GetExecutionEnvironmentAsync(environmentName);

            EnvironmentConfig? config = null;
            if (_environmentService != null)
            {
                // The environment service takes priority; the client is used only when it is
                // absent, and a non-success response leaves config null.
                config = await _environmentService.GetEnvironmentConfigAsync(null, environment);
            }
            else if (_universalClient != null)
            {
                var configResponse = await _universalClient.GetEnvironmentConfig(environment);
                if (configResponse.Type == ResponseType.Success)
                {
                    config = configResponse.Value;
                }
            }

            if (config == null)
            {
                throw new InvalidOperationException($"Failed to load environment configuration for test environment '{environmentName}'.");
            }

            var iss = EnvironmentConfigService.CreateSessionState(config);
            // Makes errors raised while opening the runspace, such as a failed module import,
            // throw from Open, so they reach the run's error.
            iss.ThrowOnRunspaceOpenError = true;
            // Falls back to ServerUtilities.EntryPointLocation when the config has no ServerPath.
            iss.Variables.Add(new SessionStateVariableEntry("PSUBundledPesterManifest", GetBundledPesterManifestPath(config.ServerPath ?? ServerUtilities.EntryPointLocation), string.Empty));
            // An empty array when there are no startup scripts, so the initialization loop does
            // nothing.
            iss.Variables.Add(new SessionStateVariableEntry("PSUTestStartupScripts", config.Environment?.StartupScript?.ToArray() ?? Array.Empty<string>(), string.Empty));
            if (_universalClient != null)
            {
                // The same client is exposed under two variable names, along with its instance
                // port.
                iss.Variables.Add(new SessionStateVariableEntry("UniversalClient", _universalClient, string.Empty));
                iss.Variables.Add(new SessionStateVariableEntry("PSUUniversalClient", _universalClient, string.Empty));
                iss.Variables.Add(new SessionStateVariableEntry("PSUIntegratedPort", _universalClient.InstancePort, string.Empty));
            }

            return iss;
        }

        /// <summary>
        /// Looks the environment up by name through the client; with no client, a failed response
        /// or a null value, it falls back to an environment carrying only the name.
        /// </summary>
        private async Task<ExecutionEnvironment> GetExecutionEnvironmentAsync(string environmentName)
        {
            if (_universalClient != null)
            {
                var envResponse = await _universalClient.GetEnvironmentByName(new StringRequest
                {
                    Value = environmentName
                });

                if (envResponse.Type == ResponseType.Success && envResponse.Value != null)
                {
                    return envResponse.Value;
                }
            }

            return new ExecutionEnvironment
            {
                Name = environmentName
            };
        }

        /// <summary>
        /// Reads the first test-results element. A missing element or attribute yields 0 counts and
        /// a null suite. Status is set to Finished regardless of failures, so the outcome is
        /// carried by the counts.
        /// </summary>
        private TestRun ProcessTestResultFile(TestRun testRun, string fileName, string diagnostics)
        {
            _logger?.LogInformation("Processing test result file: {0}", fileName);
            var xml = ReadTestResultFile(fileName, diagnostics);
            // Malformed XML throws here and is reported as a failed run by ExecuteTestCoreAsync.
            var root = XDocument.Parse(xml);
            var results = root.Descendants("test-results").FirstOrDefault();
            testRun.EndTime = DateTime.UtcNow;
            testRun.Status = TestResultStatus.Finished;
            testRun.Total = ToInt(results?.Attribute("total")?.Value);
            testRun.ErrorCount = ToInt(results?.Attribute("errors")?.Value);
            testRun.FailureCount = ToInt(results?.Attribute("failures")?.Value);
            testRun.SkippedCount = ToInt(results?.Attribute("skipped")?.Value);
            testRun.IgnoredCount = ToInt(results?.Attribute("ignored")?.Value);
            testRun.NotRunCount = ToInt(results?.Attribute("not-run")?.Value);
            testRun.InvalidCount = ToInt(results?.Attribute("invalid")?.Value);
            // Only the first top-level test-suite is read; nested suites come from ReadSuite's
            // recursion.
            testRun.TestSuite = ReadSuite(results?.Element("test-suite"));

            return testRun;
        }

        /// <summary>
        /// Polls up to 20 times at 100 ms, about two seconds in all, blocking the thread. A missing
        /// file and a blank file both count as not written yet.
        /// </summary>
        private static string ReadTestResultFile(string fileName, string diagnostics)
        {
            const int maxAttempts = 20;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                var xml = File.Exists(fileName) ? File.ReadAllText(fileName) : null;
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    return xml!;
                }

                Thread.Sleep(100);
            }

            throw new InvalidOperationException(
                $"Pester did not produce a test result XML file at '{fileName}'. Diagnostics: {diagnostics}"
            );
        }

        /// <summary>
        /// Keeps at most the first 10 non-blank output items and warnings, plus the error state.
        /// </summary>
        private static string BuildDiagnostics(Collection<PSObject> invocationOutput, PowerShell powerShell)
        {
            var output = invocationOutput
                .Select(x => x?.ToString())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Take(10)
                .ToArray();

            var warnings = powerShell.Streams.Warning
                .Select(x => x?.Message)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Take(10)
                .ToArray();

            // For example: "Output=[]; Warnings=[w1 | w2]; HadErrors=False; ErrorCount=0".
            return $"Output=[{string.Join(" | ", output)}]; Warnings=[{string.Join(" | ", warnings)}]; HadErrors={powerShell.HadErrors}; ErrorCount={powerShell.Streams.Error.Count}";
        }

        /// <summary>
        /// With repository "/repo", "tests/a.tests.ps1" becomes "/repo/tests/a.tests.ps1"; blank or
        /// rooted paths, or no repository directory, come back unchanged.
        /// </summary>
        private string GetExecutionPath(string testRunPath)
        {
            if (string.IsNullOrWhiteSpace(testRunPath) || Path.IsPathRooted(testRunPath) || string.IsNullOrWhiteSpace(_repositoryDirectory))
            {
                return testRunPath;
            }

            return Path.Combine(_repositoryDirectory, testRunPath);
        }

        /// <summary>
        /// Null or non-numeric text gives 0, so absent attributes count as zero.
        /// </summary>
        private static int ToInt(string value)
        {
            return int.TryParse(value, out int result) ? result : 0;
        }

        /// <summary>
        /// Recursively maps a test-suite element and its test-case and test-suite children under
        /// results; a null element gives null.
        /// </summary>
        private TestSuite ReadSuite(XElement element)
        {
            if (element == null)
            {
                return null!;
            }

            // Success is true only for the exact text "True"; any other value, or a missing
            // attribute, gives false.
            var suite = new TestSuite
            {
                Name = NormalizeTestSuiteName(element.Attribute("name")?.Value),
                Success = element.Attribute("success")?.Value == "True"
            };

            // Without a results element, TestCases and ChildSuites keep their defaults.
            var results = element.Element("results");
            if (results != null)
            {
                suite.TestCases = results.Elements("test-case").Select(ReadTestCase).ToList();
                suite.ChildSuites = results.Elements("test-suite").Select(ReadSuite).ToList();
            }

            // The time is parsed with the invariant culture, matching the result file's format.
            if (double.TryParse(element.Attribute("time")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double time))
            {
                suite.Time = TimeSpan.FromSeconds(time);
            }

            return suite;
        }

        /// <summary>
        /// Turns an absolute suite name inside the repository into a repository-relative path;
        /// relative, blank or outside-repository names come back unchanged.
        /// </summary>
        private string NormalizeTestSuiteName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name) || !Path.IsPathRooted(name))
            {
                return name!;
            }

            // Without a repository directory, the current directory is used as the base.
            var repositoryPath = Path.GetFullPath(_repositoryDirectory ?? Directory.GetCurrentDirectory());
            var root = Path.GetPathRoot(repositoryPath)?.Length ?? 0;
            // Trailing separators are trimmed except when the base is the root itself, so "/repo/"
            // becomes "/repo" but "/" stays "/".
            if (repositoryPath.Length > root)
            {
                repositoryPath = repositoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            var suitePath = Path.GetFullPath(name);
            // Paths are compared case-insensitively on Windows and exactly elsewhere.
            var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // Matching on the separator after the base keeps "/repo2/a.ps1" from counting as
            // inside "/repo".
            if (!suitePath.Equals(repositoryPath, comparison) &&
                !suitePath.StartsWith($"{repositoryPath}{Path.DirectorySeparatorChar}", comparison) &&
                !suitePath.StartsWith($"{repositoryPath}{Path.AltDirectorySeparatorChar}", comparison))
            {
                return name;
            }

            return GetRelativePath(repositoryPath, suitePath);
        }

        /// <summary>
        /// The base URI must end in a separator so MakeRelativeUri treats it as a directory; for
        /// example "/repo/" and "/repo/tests/a.tests.ps1" give "tests/a.tests.ps1". Escapes such as
        /// %20 are decoded and slashes converted to the platform separator.
        /// </summary>
        private static string GetRelativePath(string repositoryPath, string suitePath)
        {
            var baseUri = new Uri(repositoryPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                repositoryPath.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? repositoryPath
                : $"{repositoryPath}{Path.DirectorySeparatorChar}");
            var suiteUri = new Uri(suitePath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(suiteUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Success is set only when EqualsIgnoreCase matches the result against "success";
        /// otherwise it keeps its default.
        /// </summary>
        private static TestCase ReadTestCase(XElement element)
        {
            var testCase = new TestCase
            {
                Name = element.Attribute("name")?.Value,
                Result = element.Attribute("result")?.Value,
                FailureMessage = element.Element("failure")?.Element("message")?.Value,
                FailureStackTrace = element.Element("failure")?.Element("stack-trace")?.Value
            };

            if (testCase.Result.EqualsIgnoreCase("success"))
            {
                testCase.Success = true;
            }

            // The time is read with the invariant culture, as for suites, and is left unset when
            // it does not parse.
            if (double.TryParse(element.Attribute("time")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double time))
            {
                testCase.Time = TimeSpan.FromSeconds(time);
            }

            return testCase;
        }
    }
}
