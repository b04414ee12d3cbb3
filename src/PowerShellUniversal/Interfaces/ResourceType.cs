/*
 * Resource kinds, numbered implicitly from App = 0 to Script = 3.
 */
namespace PowerShellUniversal.Interfaces;

public enum ResourceType
{
    App,
    AppPage,
    Endpoint,
    Script
}
