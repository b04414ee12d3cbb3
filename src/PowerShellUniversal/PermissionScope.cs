/*
 * Breadth of a permission: global, container or a single resource.
 */
namespace PowerShellUniversal;

public enum PermissionScope
{
    Global,
    Container,
    Resource
}
