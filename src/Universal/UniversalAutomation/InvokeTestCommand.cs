/*
 * Starts a test run for a file path and can also wait for it and attach its suite results. The
 * route is chosen once per record. If the session holds a ServiceProvider variable, the in-process
 * ITestService starts the run and IDatabase reads it back. Otherwise ITestManagementService from
 * GetService starts the run and reads it back. The chosen database or management service is passed
 * into every later lookup, so GetTestRun, WaitForCompletion and GetTestSuite follow the same route
 * that started the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Testing;

namespace UniversalAutomation
{
    [Cmdlet(VerbsLifecycle.Invoke, "PSUTest", DefaultParameterSetName = "Path")]
    public class InvokeTestCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "Path")]
        public string Path { get; set; }

        [Parameter(Mandatory = true, Position = 0, ParameterSetName = "TestFile", ValueFromPipeline = true)]
        public TestFile TestFile { get; set; }

        [Parameter]
        public string Environment { get; set; }

        [Parameter]
        [Alias("TagFilter")]
        public string[] Tag { get; set; }

        [Parameter]
        [Alias("ExcludeTagFilter")]
        public string[] ExcludeTag { get; set; }

        [Parameter]
        [Alias("Tests", "FullNameFilter", "FullName")]
        public string[] Test { get; set; }

        [Parameter]
        public SwitchParameter Wait { get; set; }

        [Parameter]
        public int Timeout { get; set; } = 300;

        [Parameter]
        public SwitchParameter IncludeSuite { get; set; }

        protected override void ProcessRecord()
        {
            string path = ResolvePath();

            TestRun request = new TestRun
            {
                Path = path,
                Environment = this.Environment,
                TagFilter = ToList(this.Tag),
                ExcludeTagFilter = ToList(this.ExcludeTag),
                FullNameFilter = ToList(this.Test)
            };

            // At most one of managementService and database is set. If the provider has no
            // IDatabase, both stay null and any later run lookup throws.
            TestRun startedRun;
            ITestManagementService managementService = null;
            IDatabase database = null;
            var serviceProvider = this.SessionState.PSVariable.GetValue("ServiceProvider") as IServiceProvider;
            if (serviceProvider != null)
            {
                var testService = serviceProvider.GetService(typeof(ITestService)) as ITestService;
                if (testService == null)
                {
                    throw new InvalidOperationException("Unable to resolve ITestService from the current ServiceProvider.");
                }

                startedRun = testService.StartTestAsync(request).ToResult();
                database = serviceProvider.GetService(typeof(IDatabase)) as IDatabase;
            }
            else
            {
                managementService = GetService<ITestManagementService>();
                var managementResponse = managementService.StartTestAsync(request).ToResult();
                if (managementResponse.Value == null)
                {
                    throw new InvalidOperationException($"Failed to start test run. Result type: {managementResponse.Type}.");
                }

                startedRun = managementResponse.Value;
            }

            // With neither -Wait nor -IncludeSuite, the run object returned by the start call is
            // written as it was at that moment, and nothing more is fetched.
            if (!Wait.IsPresent && !IncludeSuite.IsPresent)
            {
                WriteObject(startedRun);
                return;
            }

            // -IncludeSuite without -Wait reads the run once and does not wait, so the run may
            // still be in progress when its suite is read.
            TestRun run = Wait.IsPresent
                ? WaitForCompletion(startedRun.Id, database, managementService)
                : GetTestRun(startedRun.Id, database, managementService);

            if (!IncludeSuite.IsPresent)
            {
                WriteObject(run);
                return;
            }

            // The ServiceProvider variable is read again here rather than reused. The output is
            // one object with Run and Suite properties.
            TestSuite suite = GetTestSuite(run, this.SessionState.PSVariable.GetValue("ServiceProvider") as IServiceProvider, managementService);
            WriteObject(new { Run = run, Suite = suite });
        }

        /// <summary>
        /// Uses the TestFile object's Path in the TestFile set and the Path parameter otherwise. A
        /// null, empty or whitespace path stops the pipeline with a PathRequired error whose target
        /// is the Path parameter, which is null when TestFile was used.
        /// </summary>
        private string ResolvePath()
        {
            string resolvedPath = ParameterSetName == "TestFile"
                ? this.TestFile?.Path
                : Path;

            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                ThrowTerminatingError(new ErrorRecord(new ArgumentException("Path must be specified.", nameof(Path)), "PathRequired", ErrorCategory.InvalidArgument, Path));
            }

            return resolvedPath;
        }

        /// <summary>
        /// Keeps null as null, so an unset filter stays distinct from an empty one, and drops blank
        /// entries. For example {"a", " ", ""} gives ["a"], and {" "} gives an empty list.
        /// </summary>
        private static List<string> ToList(string[] values)
        {
            if (values == null)
            {
                return null;
            }

            return values.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        }

        /// <summary>
        /// Polls once per second until the run is Finished or Failed. Timeout counts sleeps rather
        /// than wall time, and zero or less polls without end. With Timeout 3 the run is read three
        /// times, each read followed by a one-second sleep, and then TimeoutException is thrown.
        /// </summary>
        private TestRun WaitForCompletion(long testRunId, IDatabase database, ITestManagementService grpcService)
        {
            int secondsWaited = 0;
            do
            {
                var run = GetTestRun(testRunId, database, grpcService);
                if (run.Status == TestResultStatus.Finished || run.Status == TestResultStatus.Failed)
                {
                    return run;
                }

                Thread.Sleep(1000);
                secondsWaited++;
            } while (Timeout <= 0 || secondsWaited < Timeout);

            throw new TimeoutException($"Timed out waiting for test run '{testRunId}' to complete.");
        }

        /// <summary>
        /// Reads from the database when one is given and from the management service otherwise. A
        /// missing run throws on both paths instead of returning null, so callers can read Status
        /// directly.
        /// </summary>
        private static TestRun GetTestRun(long testRunId, IDatabase database, ITestManagementService grpcService)
        {
            if (database != null)
            {
                var run = database.GetTable<TestRun>().Get(testRunId);
                if (run == null)
                {
                    throw new InvalidOperationException($"Test run '{testRunId}' was not found.");
                }

                return run;
            }

            if (grpcService == null)
            {
                throw new InvalidOperationException("Unable to resolve test management service.");
            }

            var grpcRun = grpcService.GetTestRunAsync(testRunId).ToResult();
            if (grpcRun.Value == null)
            {
                throw new InvalidOperationException($"Test run '{testRunId}' was not found.");
            }

            return grpcRun.Value;
        }

        /// <summary>
        /// An in-process ITestService result is returned unchanged, while a null value from the
        /// management service becomes a new empty TestSuite.
        /// </summary>
        private static TestSuite GetTestSuite(TestRun run, IServiceProvider serviceProvider, ITestManagementService grpcService)
        {
            var testService = serviceProvider?.GetService(typeof(ITestService)) as ITestService;
            if (testService != null)
            {
                return testService.GetFullTestSuiteAsync(run).ToResult();
            }

            if (grpcService == null)
            {
                throw new InvalidOperationException("Unable to resolve test management service.");
            }

            var suite = grpcService.GetFullTestSuiteAsync(run).ToResult();
            return suite.Value ?? new TestSuite();
        }
    }
}
