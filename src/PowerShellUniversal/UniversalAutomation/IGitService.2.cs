/*
 * Full git contract built on the public one. It covers repository setup, staging, commits,
 * remotes, push and pull, history and diff queries, file and directory edits that commit and
 * return a string, branches and ownership. Most members are marked Browsable(false); HeadSha, the
 * branch members, FetchAsync and the ownership pair are not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Services;

namespace UniversalAutomation;


[ServiceContract]
public interface IGitService : IPublicGitService
{
    #region Private
    
    /// <summary>
    /// Stages and commits on behalf of the given identity.
    /// </summary>
    [Browsable(false)]
    Task StageAndCommitAsync(Identity identity);
    
    [Browsable(false)]
    bool Exists();

    [Browsable(false)] 
    Task InitializeAsync(bool force = false);
    
    [Browsable(false)] 
    Task TestSettingsAsync(GitSettings settings, CancellationToken cancellationToken = default);
    
    [Browsable(false)] 
    void Add(string path);
    
    [Browsable(false)] 
    void StageAll();
    
    [Browsable(false)] 
    void Stage(string path);
    
    [Browsable(false)] 
    void StagePaths(IEnumerable<string> paths);
    
    [Browsable(false)] 
    string Commit(string message, string author);
    
    [Browsable(false)] 
    string RepositoryBasePath { get; }
    
    string HeadSha { get; }

    [Browsable(false)] 
    bool HasRemote();
    
    [Browsable(false)] 
    void AddRemote(string name, string url);
    
    [Browsable(false)] 
    void ResetHard();

    [Browsable(false)] 
    Task PushAsync();
    
    [Browsable(false)] 
    Task ForcePushAsync();
    
    [Browsable(false)] 
    Task PullAsync();
    
    [Browsable(false)] 
    bool IsConflicted();
    
    [Browsable(false)] 
    bool IsMerging();
    
    /// <summary>
    /// Try pattern: returns a bool and hands the changes out through the out parameter.
    /// </summary>
    [Browsable(false)] 
    bool TryGetUncommittedChanges(out IEnumerable<GitChange> changes);
    
    [Browsable(false)] 
    IEnumerable<ScriptHistory> GetFileHistory(string path);
    
    [Browsable(false)] 
    string GetFileContentAtCommit(string path, string sha);
    
    /// <summary>
    /// Three change queries: since one commit, between two commits, or for the commit with one sha.
    /// </summary>
    [Browsable(false)] 
    IEnumerable<GitChange> GetChangesSinceCommit(string sha);
    
    [Browsable(false)] 
    IEnumerable<GitChange> GetChangesBetweenCommits(string fromSha, string toSha);
    
    [Browsable(false)] 
    IEnumerable<GitChange> GetChanges(string sha);
    
    [Browsable(false)] 
    IEnumerable<GitChange> GetAllFiles();
    
    /// <summary>
    /// The *AndCommit members write, delete or create content and commit in a single call. Each
    /// takes a message and a committer and returns a string.
    /// </summary>
    [Browsable(false)] 
    string WriteFileAndCommit(string path, string content, string message,
        string committer);
    
    [Browsable(false)] 
    string GetFileContent(string path);
    
    [Browsable(false)] 
    bool FileExists(string path);   
    
    [Browsable(false)] 
    string DeleteFileAndCommit(string path, string message,
        string committer);
    
    [Browsable(false)] 
    bool DirectoryExists(string path);

    [Browsable(false)] 
    string CreateDirectoryAndCommit(string path, string message,
        string committer);
    
    [Browsable(false)] 
    string DeleteDirectoryAndCommit(string path,string message,
        string committer);
    
    /// <summary>
    /// GetDiff returns a pair of strings, either for a path at a commit or, in the next overload,
    /// for the path alone.
    /// </summary>
    [Browsable(false)] 
    Tuple<string, string> GetDiff(string path, string sha);
    
    [Browsable(false)] 
    Tuple<string, string> GetDiff(string path);
    
    [Browsable(false)] 
    void UpdateRemote();
    
    /// <summary>
    /// params lets callers pass any number of paths, including none.
    /// </summary>
    [Browsable(false)] 
    void Checkout(params string[] paths);

    /// <summary>
    /// includeRemotes defaults to false.
    /// </summary>
    IEnumerable<GitBranch> GetBranches(bool includeRemotes = false);

    [Browsable(false)] 
    bool IsPushRequired();
    
    Task CheckoutBranch(string branch);

    Task ChangeRemoteAsync();
    
    void CreateBranch(string branch);

    Task FetchAsync();

    /// <summary>
    /// Ownership pair: IsOwnerOfRepository queries ownership, and TakeOwnershipAsync claims it.
    /// </summary>
    bool IsOwnerOfRepository();
    
    Task TakeOwnershipAsync();
    
    #endregion
}
