/*
 * Eleven change kinds, numbered by position; Unmodified is 0, so an unset value reads as
 * Unmodified.
 */
namespace PowerShellUniversal
{
    public enum ChangeType
    {
        Unmodified,
        Added,
        Deleted,
        Modified,
        Renamed,
        Copied,
        Ignored,
        Untracked,
        TypeChanged,
        Unreadable,
        Conflicted
    }
}
