/*
 * Scope of a variable: global, script or instance.
 */
namespace PowerShellUniversal
{
    public enum VariableScope
    {
        Global,
        Script,
        Instance
    }
}
