/*
 * Service contract for deployment operations: generating content for a deployment, listing
 * deployments, deploying by module or by version, deleting a deployment and clearing the pinned
 * deployment. Every operation returns a Task, so callers await it. Both deploy calls take the
 * nested DeployRequest, which names the target, version and repository, and flags pinning and
 * synchronous execution.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Platform
{
    [ServiceContract]
    public interface IDeploymentClient
    {
        [OperationContract]
        Task<DeploymentContent> Generate(Deployment deployment);
        
        [OperationContract]
        Task<IEnumerable<Deployment>> GetAsync();

        [OperationContract]
        Task DeployModuleAsync(DeployRequest request);

        [OperationContract]
        Task DeployVersionAsync(DeployRequest request);

        [OperationContract]
        Task DeleteAsync(Deployment deployment);

        [OperationContract]
        Task ClearPinnedDeploymentAsync();

        /// <summary>
        /// Order values fix each member's position in the serialized form, so renumbering or
        /// reusing them changes the contract both sides rely on.
        /// </summary>
        [DataContract]
        public class DeployRequest
        {
            [DataMember(Order = 1)]
            public string Name { get; set; }
            [DataMember(Order = 2)]
            public string Version { get; set; }
            [DataMember(Order = 3)]
            public bool Pin { get; set; }
            [DataMember(Order = 4)]
            public bool Synchronous { get; set; }
            [DataMember(Order = 5)]
            public string Repository { get; set; }
        }
    }
}
