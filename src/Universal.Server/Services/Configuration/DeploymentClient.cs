/*
 * Exposes deployment operations to clients by passing each call straight to the platform
 * IDeploymentService. A Permission attribute on every method names the settings.deployments action
 * a caller needs: read, create, execute or delete.
 */
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;

namespace Universal.Server.Services.Configuration
{
    /// <summary>
    /// Registered as the transient implementation of IDeploymentClient, so each resolution gets a
    /// new instance holding whatever service the container supplies.
    /// </summary>
    [PowerShellUniversal.Service(typeof(IDeploymentClient), ServiceLifetime.Transient, true)]
    public class DeploymentClient : IDeploymentClient
    {
        private PowerShellUniversal.Platform.IDeploymentService service;

        public DeploymentClient(
            PowerShellUniversal.Platform.IDeploymentService service)
        {
            this.service = service;
        }

        [Permission("settings.deployments", "create")]
        public async Task<DeploymentContent> Generate(Deployment deployment)
        {
            return await service.Generate(deployment);
        }

        [Permission("settings.deployments", "read")]
        public async Task<IEnumerable<Deployment>> GetAsync()
        {
            return await service.GetAsync();
        }

        [Permission("settings.deployments", "execute")]
        public async Task DeployModuleAsync(IDeploymentClient.DeployRequest request)
        {
            // The service runs the deploy in the background unless Synchronous is set.
            await service.DeployModuleAsync(request.Name, request.Version, request.Repository, request.Synchronous);
        }

        /// <summary>
        /// Differs from DeployModuleAsync by passing Pin instead of Repository and by calling
        /// DeployVersion rather than an Async-named method.
        /// </summary>
        [Permission("settings.deployments", "execute")]
        public async Task DeployVersionAsync(IDeploymentClient.DeployRequest request)
        {
            await service.DeployVersion(request.Name, request.Version, request.Pin, request.Synchronous);
        }

        /// <summary>
        /// Only the deployment's Id reaches the service; its other fields are ignored.
        /// </summary>
        [Permission("settings.deployments", "delete")]
        public async Task DeleteAsync(Deployment deployment)
        {
            await service.DeleteAsync(deployment.Id);
        }

        /// <summary>
        /// Requires execute permission, not delete, even though it clears the pinned deployment.
        /// </summary>
        [Permission("settings.deployments", "execute")]
        public async Task ClearPinnedDeploymentAsync()
        {
            await service.ClearPinnedDeploymentAsync();
        }
    }
}
