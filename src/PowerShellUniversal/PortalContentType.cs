/*
 * Rendering technology for portal content: Blazor or Avalonia.
 */
namespace PowerShellUniversal
{
    public enum PortalContentType
    {
        Blazor,
        Avalonia
    }
}
