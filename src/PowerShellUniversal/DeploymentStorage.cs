/*
 * Three deployment storage choices; None (0) is the default value.
 */
namespace PowerShellUniversal
{
    public enum DeploymentStorage
    {
        None,
        Database,
        Repository
    }

}
