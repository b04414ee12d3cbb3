/*
 * Public Git sync contract for forcing a sync and for an editing session that can be checked,
 * started, cancelled or completed. Each member requires the Administrator or Operator role over
 * Bearer or Basic authentication.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [ServiceContract]
    public interface IPublicGitSyncService
    {
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        Task ForceSync();

        /// <summary>
        /// The answer is wrapped in a BoolRequest rather than returned as a plain bool.
        /// </summary>
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        BoolRequest IsEditing();

        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        GitStatus StartEditing();

        /// <summary>
        /// Cancelling and completing both take a GitCommit; only completion returns a response.
        /// </summary>
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        Task CancelEditing(GitCommit gitCommit);

        /// <summary>
        /// Returns a CompleteEditingResponse describing the result.
        /// </summary>
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        Task<CompleteEditingResponse> CompleteEditingAsync(GitCommit commit);
    }
}
