/*
 * Four file operation kinds; Create is 0 and the default.
 */
namespace PowerShellUniversal
{
    public enum FileOperationKind
    {
        Create,
        Delete,
        Rename,
        Update
    }
}
