/*
 * Eight computer kinds, numbered by position; Server is 0 and the default.
 */
namespace PowerShellUniversal
{
    public enum ComputerType
    {
        Server,
        LegacyAgent,
        PsRemoting,
        Agent,
        Container,
        Host,
        Computer,
        ComputerOnly
    }
}
