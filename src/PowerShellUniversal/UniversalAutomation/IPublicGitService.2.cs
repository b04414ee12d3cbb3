/*
 * Public git read contract: status, a page of commits, and uncommitted changes. Each requires the
 * Administrator or Operator role through Bearer or Basic authentication.
 */
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.ServiceModel;
using PowerShellUniversal;

namespace UniversalAutomation;

[ServiceContract]
public interface IPublicGitService
{
    [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
    string GetStatus();
    
    [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
    DataPage<GitCommit> GetCommits(GitCommitPage page);
    
    [Authorize(Roles = "Administrator,Operator", AuthenticationSchemes = "Bearer,Basic")]
    IEnumerable<GitChange> GetUncommittedChanges();
}
