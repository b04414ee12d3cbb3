/*
 * Two setup choices, Init (0) or Clone (1); Init is the default.
 */
namespace PowerShellUniversal
{
    public enum GitInitBehavior
    {
        Init,
        Clone
    }
}
