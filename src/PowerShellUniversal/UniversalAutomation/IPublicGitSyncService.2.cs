/*
 * Public git sync contract covering sync and an edit session that can be checked, started,
 * cancelled or completed. Every operation requires Administrator or Operator through Bearer or
 * Basic.
 */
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
        
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        BoolRequest IsEditing();
        
        /// <summary>
        /// StartEditing returns a GitStatus, and both cancel and complete take a GitCommit.
        /// </summary>
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        GitStatus StartEditing();
        
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        Task CancelEditing(GitCommit gitCommit);
        
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        Task<CompleteEditingResponse> CompleteEditingAsync(GitCommit commit);
    }
}
