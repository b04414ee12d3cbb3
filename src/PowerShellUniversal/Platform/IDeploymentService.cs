/*
 * Deployment contract. It generates content from a deployment, deploys current state or raw
 * package bytes, deploys a named version or module, and lists, unpins or deletes deployments.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal.Platform;

public interface IDeploymentService
{
    Task<DeploymentContent> Generate(Deployment deployment);
    Task<Deployment> Deploy(bool asModule, bool unpinned);
    Task Deploy(ReadOnlyMemory<byte> content);
    Task DeployVersion(string name, string version, bool pin, bool synchronous);
    Task ClearPinnedDeploymentAsync();
    Task DeployModuleAsync(string module, string version, string repository = null, bool synchronous = false);
    Task<IEnumerable<Deployment>> GetAsync();
    Task DeleteAsync(long id);
}
