/*
 * Service contract for inspecting and controlling a child process: list runspaces and assemblies,
 * reset the runspace pool, or restart. Restart is a synchronous void call, while the others return
 * ValueTask.
 */
using ProtoBuf.Grpc;
using ProtoBuf;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IChildProcess
    {
        ValueTask<List<ChildRunspace>> GetRunspaces();
        ValueTask<List<ChildProcessAssembly>> GetAssemblies();
        ValueTask ResetRunspacePool();
        void Restart();
    }
}
