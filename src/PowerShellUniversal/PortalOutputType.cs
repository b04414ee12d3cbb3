/*
 * How portal output is shown: none, text or table.
 */
namespace PowerShellUniversal
{
    public enum PortalOutputType
    {
        None,
        Text,
        Table
    }
}
