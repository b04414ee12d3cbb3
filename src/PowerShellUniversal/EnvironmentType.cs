/*
 * Nine environment kinds; Custom takes 0 and is the default value.
 */
namespace PowerShellUniversal
{
    public enum EnvironmentType
    {
        Custom,
        WindowsPowerShell,
        PowerShell7,
        Isolated,
        Container,
        Agent,
        Command,
        Node,
        Python
    }
}
