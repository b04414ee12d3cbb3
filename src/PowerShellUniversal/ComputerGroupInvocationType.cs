/*
 * Two invocation choices, Any (0) and All (1); an unset value reads as Any.
 */
namespace PowerShellUniversal
{
    public enum ComputerGroupInvocationType
    {
        Any,
        All
    }
}
