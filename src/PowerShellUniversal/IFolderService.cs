using System.Collections.Generic;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides higher-level access to manage PowerShell Universal folders
    /// </summary>
    public interface IFolderService
    {
        /// <summary>
        /// Gets a list of folders in the script repository
        /// </summary>
        /// <param name="parent">Optional parent folder, otherwise the root folder</param>
        /// <param name="recursive">Indicates whether or not folders should be recursively returned in subfolders</param>
        /// <param name="flat">Indicates whether or not a flat list of all of the script files should be returned</param>
        IEnumerable<Folder> GetScriptFolders(string parent = null, bool recursive = false, bool flat = false);
    }
}
