using System.Collections.Generic;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides a reference to the remote process manager service
    /// </summary>
    public interface IProcessManagerFactory
    {
        /// <summary>
        /// Registers a new uniquely identified process
        /// </summary>
        /// <param name="id">The uniquely identified process</param>
        /// <param name="process">The remote process</param>
        void Register(int id, IChildProcess process);
        
        /// <summary>
        /// Removes the process from the remote manager
        /// </summary>
        /// <param name="id">A reference to the unique process</param>
        void Unregister(int id);
        
        /// <summary>
        /// Returns a remote reference to the desired process
        /// </summary>
        /// <param name="processId">A reference to the unique process</param>
        /// <returns>The child process</returns>
        IChildProcess Retrieve(int processId);

        /// <summary>
        /// Gets all of the processes in the specified environment
        /// </summary>
        IEnumerable<IChildProcess> Retrieve(string environment);
    }
}
