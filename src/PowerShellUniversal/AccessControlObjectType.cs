/*
 * Kinds of object an access check can target: scripts, pages and apps.
 */
namespace PowerShellUniversal
{
    public enum AccessControlObjectType
    {
        Script,
        Page,
        App
    }
}
