/*
 * Where a resource is stored: configuration scripts or the database.
 */
namespace PowerShellUniversal.Extensibility;

public enum ResourceType
{
    Script, Database
}
