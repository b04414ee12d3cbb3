/*
 * Three change sources; FileSystem is 0, so an unset value reads as FileSystem.
 */
namespace PowerShellUniversal
{
    public enum ConfigurationChangeSource
    {
        FileSystem,
        Server,
        GitSync
    }
}
