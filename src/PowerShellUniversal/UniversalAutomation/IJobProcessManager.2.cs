/*
 * Starts and supervises child processes. Each Start method launches one kind of worker (security
 * proxy, API proxy, job, dashboard, terminal, test run, module discovery, debugger) and returns a
 * ChildProcess, which the wait, exit and kill members then take.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PowerShellUniversal;
using System.Threading;
using PowerShellUniversal.Models.Testing;

namespace UniversalAutomation
{
    public interface IJobProcessManager
    {
        Task AddServerProcessAsync();
        ChildProcess StartSecurityProxy(int port, ExecutionEnvironment environment);
        ChildProcess StartApiProxy(int port, ExecutionEnvironment environment, Variable credential);
        /// <summary>
        /// output is an optional JobWriteHost callback and is null by default. debug and
        /// continueJobOnServerStop are required flags.
        /// </summary>
        ChildProcess StartJob(Job job, ExecutionEnvironment environment, Variable credential, bool debug, bool continueJobOnServerStop, Action<JobWriteHost> output = null);
        ChildProcess StartMinimalJob(Job job, ExecutionEnvironment environment, Variable credential, Action<JobWriteHost> onAgentOutput, Dictionary<string, string> environmentVariables);
        ChildProcess StartDashboard(int port, ExecutionEnvironment environment, Variable credential);
        ChildProcess StartTerminal(ExecutionEnvironment environment, Variable credential, long instanceId);
        ChildProcess StartTestRun(TestRun testRun, int port);
        ChildProcess StartModuleDiscovery(ExecutionEnvironment environment);
        ChildProcess StartDebugger(int sessionId);
        Task MonitorProcessesAsync();
        bool HasExited(ChildProcess childProcess);
        void Kill(ChildProcess childProcess);
        /// <summary>
        /// The synchronous wait takes an int timeout and returns a bool. The async version waits on
        /// a cancellation token instead.
        /// </summary>
        bool WaitForExit(ChildProcess childProcess, int timeout);
        Task WaitForExitAsync(ChildProcess childProcess, CancellationToken cancellationToken);
        Task LoadRunspacesAsync(ChildProcess childProcess);
        Task LoadAssembliesAsync(ChildProcess childProcess);
        string GetVersion(ExecutionEnvironment environment);
    }
}
