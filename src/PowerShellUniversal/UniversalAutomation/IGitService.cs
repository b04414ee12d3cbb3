/*
 * Contract for the local Git repository that backs configuration: staging and committing, remotes,
 * push, pull, fetch and branches, conflict and merge checks, history, diffs and per-file reads and
 * writes. It extends IPublicGitService, whose members carry the authorization rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.Threading.Tasks;
using NodaTime;
using PowerShellUniversal;

namespace UniversalAutomation
{
    /// <summary>
    /// ServiceContract marks the interface for service exposure.
    /// </summary>
    [ServiceContract]
    public interface IGitService : IPublicGitService
    {
        /// <summary>
        /// Browsable(false) hides a member from designers and property grids. It is set on most
        /// members here; HeadSha, GetBranches, CheckoutBranch, ChangeRemoteAsync, CreateBranch,
        /// FetchAsync, IsOwnerOfRepository and TakeOwnershipAsync lack it.
        /// </summary>
        [Browsable(false)]
        Task StageAndCommitAsync(Identity identity);

        [Browsable(false)]
        bool Exists();

        /// <summary>
        /// force is false unless the caller passes true.
        /// </summary>
        [Browsable(false)]
        Task InitializeAsync(bool force = false);

        /// <summary>
        /// The token defaults to none, so the test cannot be cancelled unless the caller supplies
        /// one.
        /// </summary>
        [Browsable(false)]
        Task TestSettingsAsync(GitSettings settings, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        [Browsable(false)]
        void Add(string path);

        [Browsable(false)]
        void StageAll();

        [Browsable(false)]
        void Stage(string path);

        [Browsable(false)]
        void StagePaths(IEnumerable<string> paths);

        /// <summary>
        /// Takes the message and author as plain strings and returns a string.
        /// </summary>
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

        /// <summary>
        /// A separate method from PushAsync, so callers choose a forced push explicitly.
        /// </summary>
        [Browsable(false)]
        Task ForcePushAsync();

        [Browsable(false)]
        Task PullAsync();

        [Browsable(false)]
        bool IsConflicted();

        [Browsable(false)]
        bool IsMerging();

        /// <summary>
        /// Try pattern: changes is meaningful only when this returns true.
        /// </summary>
        [Browsable(false)]
        bool TryGetUncommittedChanges(out IEnumerable<GitChange> changes);

        [Browsable(false)]
        IEnumerable<ScriptHistory> GetFileHistory(string path);

        [Browsable(false)]
        string GetFileContentAtCommit(string path, string sha);

        /// <summary>
        /// GetChangesSinceCommit takes one sha; GetChangesBetweenCommits below takes both ends of
        /// the range.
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
        /// Each *AndCommit method pairs a file or directory change with a commit message and
        /// committer, and returns a string.
        /// </summary>
        [Browsable(false)]
        string WriteFileAndCommit(string path, string content, string message, string committer);

        [Browsable(false)]
        string GetFileContent(string path);

        [Browsable(false)]
        bool FileExists(string path);

        [Browsable(false)]
        string DeleteFileAndCommit(string path, string message, string committer);

        [Browsable(false)]
        bool DirectoryExists(string path);

        [Browsable(false)]
        string CreateDirectoryAndCommit(string path, string message, string committer);

        [Browsable(false)]
        string DeleteDirectoryAndCommit(string path, string message, string committer);

        /// <summary>
        /// Returns a pair of strings for a path at a given commit; the overload below takes only
        /// the path.
        /// </summary>
        [Browsable(false)]
        Tuple<string, string> GetDiff(string path, string sha);

        [Browsable(false)]
        Tuple<string, string> GetDiff(string path);

        [Browsable(false)]
        void UpdateRemote();

        /// <summary>
        /// params allows any number of paths, including none.
        /// </summary>
        [Browsable(false)]
        void Checkout(params string[] paths);

        /// <summary>
        /// includeRemotes is false unless given.
        /// </summary>
        IEnumerable<GitBranch> GetBranches(bool includeRemotes = false);

        [Browsable(false)]
        bool IsPushRequired();

        Task CheckoutBranch(string branch);

        Task ChangeRemoteAsync();

        void CreateBranch(string branch);

        Task FetchAsync();

        bool IsOwnerOfRepository();

        Task TakeOwnershipAsync();
    }
}
