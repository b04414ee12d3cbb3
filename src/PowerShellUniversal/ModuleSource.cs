/*
 * Where a module comes from: local, or one of two galleries.
 */
namespace PowerShellUniversal
{
    public enum ModuleSource
    {
        Local,
        Gallery,
        CalroroGallery
    }
}
