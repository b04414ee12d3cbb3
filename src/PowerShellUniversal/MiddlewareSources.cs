/*
 * String names for where middleware activity comes from. The Api constant's value is the uppercase
 * "API".
 */
namespace PowerShellUniversal;

public static class MiddlewareSources
{
    public const string UI = "UI";
    public const string Api = "API";
    public const string Cmdlet = "Cmdlet";
    public const string Git = "Git";
    public const string Module = "Module";
    public const string FileSystem = "FileSystem";
    public const string System = "System";
}
