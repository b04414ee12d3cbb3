/*
 * Seven folder kinds; Unknown (0) is the default value.
 */
namespace PowerShellUniversal
{
    public enum FolderType
    {
        Unknown,
        Script,
        Dashboard,
        Page,
        Module,
        Ignored,
        Api
    }
}
