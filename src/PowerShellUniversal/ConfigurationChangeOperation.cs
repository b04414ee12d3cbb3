/*
 * Create, update or delete operations; an unset value reads as Create (0).
 */
namespace PowerShellUniversal
{
    public enum ConfigurationChangeOperation
    {
        Create,
        Update,
        Delete
    }
}
