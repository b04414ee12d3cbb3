/*
 * Declares a client contract, extending IConfigurationService, for syncing components, reading and
 * writing cache items, running and retrying jobs, looking up scripts by id or name with roles,
 * setting modules and sending remote commands.
 */
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IUniversalClient : IConfigurationService
    {
        /// <summary>
        /// Component sync is declared in both an awaitable and a blocking form, so implementers
        /// must supply both.
        /// </summary>
        Task SyncComponentAsync(string id);
        void SyncComponent(string id);
        void SetCacheItem(CacheItem item);
        void SetClientPort(long processId, int port, int clientType);
        CacheItem GetCacheItem(string id);
        RequestResult<long> InvokeScript(JobContext jobContext);
        RequestResult<Script> GetScript(long id, string[] roles);
        RequestResult<Script> GetScript(string name, string[] roles);
        void SetModules(string environment, Module[] modules);
        RequestResult<long> RetryJob(Job job);
        System.Threading.Tasks.Task<RemoteCommandResponse> RemoteCommand(RemoteCommandRequest request);
    }
}
