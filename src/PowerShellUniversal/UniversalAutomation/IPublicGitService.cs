/*
 * Public Git contract for repository status, a page of commits and the uncommitted changes.
 */
using System.Collections.Generic;
using System.ServiceModel;
using NodaTime;
using Microsoft.AspNetCore.Authorization;
using PowerShellUniversal;
using PowerShellUniversal.Data;

namespace UniversalAutomation
{
    [ServiceContract]
    public interface IPublicGitService
    {
        /// <summary>
        /// Authorize admits callers in either the Administrator or the Operator role who
        /// authenticate with the Bearer or Basic scheme; every member here carries the same rule.
        /// </summary>
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        string GetStatus();

        /// <summary>
        /// GitCommitPage selects the page and the result is a DataPage of commits.
        /// </summary>
        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        DataPage<GitCommit> GetCommits(GitCommitPage page);

        [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
        IEnumerable<GitChange> GetUncommittedChanges();
    }
}
