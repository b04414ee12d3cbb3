/*
 * Two agent kinds, Terminal (0) and Job (1); an unset value reads as Terminal.
 */
namespace PowerShellUniversal
{
    public enum AgentType
    {
        Terminal,
        Job
    }
}
