using System;
using System.ServiceModel;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PowerShellUniversal
{
    /// <summary>
    /// Describes the hosted service that syncs the content in the repository directory to the database
    /// </summary>
    [ServiceContract]
    public interface IConfigurationSystemWatcher : IHostedService
    {
        /// <summary>
        /// Pauses the file watcher. It will automatically be rest when the return value is disposed. Should only
        /// be called by tests.
        /// </summary>
        /// <returns>A value that will resume the watcher when disposed.</returns>
        IDisposable Pause();
        
        /// <summary>
        /// Enables the file watcher
        /// </summary>
        Task EnableAsync();
        
        /// <summary>
        /// Disables the file watcher
        /// </summary>
        Task DisableAsync();

        /// <summary>
        /// Prevents the file watcher from importing the content for the duration of the next save for data consistency
        /// </summary>
        void CheckSum(string filePath, string contents);

        /// <summary>
        /// Manually caues an import of a file before the file watcher triggers.
        /// </summary>
        Task NotifyChange(string fullPath);

        /// <summary>
        /// Indicates that anyone who attempts to sync will throw an exception. TEST ONLY
        /// </summary>
        void ThrowOnTrigger();

        /// <summary>
        /// Stops throwing an exception if triggered. TEST ONLY.
        /// </summary>
        void StopThrowOnTrigger();
    }
}
