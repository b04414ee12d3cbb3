/*
 * Contract for child processes. Each Start* method launches one kind of process (proxies, jobs,
 * dashboards, terminals, test runs, module discovery or a debugger) and returns a ChildProcess
 * handle. HasExited, Kill, the wait methods and the runspace and assembly loaders all take that
 * handle.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IJobProcessManager
    {
        Task AddServerProcessAsync();

        ChildProcess StartSecurityProxy(int port, ExecutionEnvironment environment);

        /// <summary>
        /// The API, job and dashboard starts all take a Variable credential alongside the execution
        /// environment.
        /// </summary>
        ChildProcess StartApiProxy(int port, ExecutionEnvironment environment, Variable credential);

        /// <summary>
        /// output is null unless given; debug and continueJobOnServerStop must always be passed.
        /// </summary>
        ChildProcess StartJob(Job job, ExecutionEnvironment environment, Variable credential, bool debug, bool continueJobOnServerStop, System.Action<JobWriteHost> output = null);

        /// <summary>
        /// Unlike StartJob, the output callback and environment variables are required and there
        /// are no debug or server-stop flags.
        /// </summary>
        ChildProcess StartMinimalJob(Job job, ExecutionEnvironment environment, Variable credential, System.Action<JobWriteHost> onAgentOutput, System.Collections.Generic.Dictionary<string, string> environmentVariables);

        ChildProcess StartDashboard(int port, ExecutionEnvironment environment, Variable credential);

        ChildProcess StartTerminal(ExecutionEnvironment environment, Variable credential, long instanceId);

        ChildProcess StartTestRun(PowerShellUniversal.Models.Testing.TestRun testRun, int port);

        ChildProcess StartModuleDiscovery(ExecutionEnvironment environment);

        /// <summary>
        /// Takes only a session id, with no environment or credential.
        /// </summary>
        ChildProcess StartDebugger(int sessionId);

        Task MonitorProcessesAsync();

        bool HasExited(ChildProcess childProcess);

        void Kill(ChildProcess childProcess);

        /// <summary>
        /// timeout is an int; WaitForExitAsync below is the cancellable async form.
        /// </summary>
        bool WaitForExit(ChildProcess childProcess, int timeout);

        Task WaitForExitAsync(ChildProcess childProcess, System.Threading.CancellationToken cancellationToken);

        Task LoadRunspacesAsync(ChildProcess childProcess);

        Task LoadAssembliesAsync(ChildProcess childProcess);

        string GetVersion(ExecutionEnvironment environment);
    }
}
