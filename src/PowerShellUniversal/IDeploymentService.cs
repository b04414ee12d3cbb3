/*
 * Declares operations to generate, apply, list and delete deployments, plus version pinning and
 * module deployment; implementing classes supply all behavior.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IDeploymentService
    {
        Task<DeploymentContent> Generate(Deployment deployment);
        Task<Deployment> Deploy();
        /// <summary>
        /// Unlike the parameterless overload, this byte-content overload returns no Deployment.
        /// </summary>
        Task Deploy(ReadOnlyMemory<byte> content);

        void DeployVersion(string name, string version, bool pin);
        Task ClearPinnedDeploymentAsync();
        void DeployModule(string module, string version);
        Task<IEnumerable<Deployment>> GetAsync();
        Task DeleteAsync(long id);
    }
}
