using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// A bit set: one file can carry several states at once. For example, NewInIndex |
    /// ModifiedInWorkdir = 1 + 256 = 257. Unaltered is 0, so HasFlag(Unaltered) is true for every
    /// value; test it with equality instead. Nonexistent is int.MinValue, the sign bit, so it does
    /// not overlap any other flag.
    /// </summary>
    [Flags]
    public enum FileStatus
    {
        //
        // Summary:
        //     file doesn't exist
        Nonexistent = int.MinValue,
        //
        // Summary:
        //     file hasn't changed
        Unaltered = 0,
        //
        // Summary:
        //     file has been added to the index
        NewInIndex = 1,
        //
        // Summary:
        //     file has been modified in the index
        ModifiedInIndex = 2,
        //
        // Summary:
        //     file has been deleted from the index
        DeletedFromIndex = 4,
        //
        // Summary:
        //     file name have changed in the index
        RenamedInIndex = 8,
        //
        // Summary:
        //     file's type has change in the index
        TypeChangeInIndex = 16,
        //
        // Summary:
        //     file is new in the working directory
        NewInWorkdir = 128,
        //
        // Summary:
        //     file has been modified in the working directory
        ModifiedInWorkdir = 256,
        //
        // Summary:
        //     file has been deleted from the working directory
        DeletedFromWorkdir = 512,
        //
        // Summary:
        //     file's type has changed in the working directory
        TypeChangeInWorkdir = 1024,
        //
        // Summary:
        //     file has been renamed outside the index
        RenamedInWorkdir = 2048,
        //
        // Summary:
        //     file is unreadable
        Unreadable = 4096,
        //
        // Summary:
        //     file has been ignored
        Ignored = 16384,
        //
        // Summary:
        //     no merge, or index, and workdir, and maybe HEAD all differ
        Conflicted = 32768
    }
}
