using System.Collections.Generic;
using System.Linq;
using LibGit2Sharp;

namespace UniversalAutomation
{
    public static class CommitLogExtension
    {
        /// <summary>
        /// Returns Commits from the log that involved changes to the supplied file/folder path.
        /// </summary>
        public static IEnumerable<Commit> PathFilter(this IEnumerable<Commit> log, string path)
        {
            // A null or empty path applies no filter and returns the log unchanged.
            if (string.IsNullOrEmpty(path))
            {
                return log;
            }

            // Filtering is deferred; commits are inspected only when the result is enumerated.
            return log.Where(
                s =>
                {
                    TreeEntry entry = s[path];
                    // Only the first parent is compared, so a merge commit is matched only when
                    // the path differs from the branch it was merged into.
                    Commit parent = s.Parents.FirstOrDefault();

                    if (parent is null)
                    {
                        // This is the start of the log or a branch
                        return entry != null;
                    }

                    TreeEntry parentEntry = parent[path];

                    if(entry == null && parentEntry == null)
                    {
                        // Not in this branch
                        return false;
                    }

                    // Tree entry targets are content-addressed, so equal SHAs mean identical file
                    // content or identical folder contents.
                    if (entry is object && parentEntry is object)
                    {
                        // Path is present in both commits
                        return entry.Target.Sha != parentEntry.Target.Sha;
                    }

                    // One of the entries was null. File is either added or deleted.
                    return true;
                }
            );
        }
    }
}
