/*
 * The four kinds of request a resource operation can be.
 */
namespace PowerShellUniversal
{
    public enum RequestType
    {
        Get,
        Create,
        Update,
        Delete
    }
}
