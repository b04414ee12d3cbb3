/*
 * Two modes, Manual (0) or Automatic (1); Manual is the default.
 */
namespace PowerShellUniversal
{
    public enum GitMode
    {
        Manual,
        Automatic,
    }
}
